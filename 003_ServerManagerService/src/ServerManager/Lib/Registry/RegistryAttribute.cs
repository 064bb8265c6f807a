/*
 * Rebuilds a registry attribute from a binary stream by reading its length-prefixed name, then one
 * byte for its value kind.
 */
namespace ServerManager.Lib.Registry
{
    using System;
    using System.IO;

    using Microsoft.Win32;

    public class RegistryAttribute
    {
        public String Name = null;

        public RegistryValueKind DataType;

        #region Constructors.

        public RegistryAttribute(BinaryReader br)
        {
            Name = br.ReadString();

            // The cast keeps any byte value, including one that matches no defined value kind.
            DataType = (RegistryValueKind)br.ReadByte();
        }

        #endregion
    }
}
