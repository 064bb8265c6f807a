/*
 * Reads a registry value. A RegistryAttribute record comes first, and its DataType decides which
 * single value field is read next.
 */
using ServerManagerLibrary;
using System;
using System.IO;

namespace ServerManager.Lib.Registry
{
    public class RegistryAttributeValue
    {
        public RegistryAttribute Attribute;
        public byte[] BinaryValue;
        public string StrValue;
        public string[] StrValues;
        public UInt32 Uint32Value;
        public UInt64 Uint64Value;

        public RegistryAttributeValue(BinaryReader br)
        {
            Attribute = new RegistryAttribute(br);

            // String and ExpandString read one string, and MultiString and Binary read an Int32
            // count first. DWord and QWord read a UInt32 and a UInt64. Any other kind reads
            // nothing and leaves every value field at its default.
            switch (Attribute.DataType)
            {
                case Microsoft.Win32.RegistryValueKind.ExpandString:
                case Microsoft.Win32.RegistryValueKind.String:
                    StrValue = br.ReadString();
                    break;
                case Microsoft.Win32.RegistryValueKind.MultiString:
                    int count = br.ReadInt32();

                    // A negative count throws OverflowException when the array is created.
                    StrValues = new string[count];

                    for (int i = 0; i < StrValues.Length; i++)
                    {
                        StrValues[i] = br.ReadString();
                    }
                    break;
                case Microsoft.Win32.RegistryValueKind.DWord:
                    Uint32Value = br.ReadUInt32();
                    break;
                case Microsoft.Win32.RegistryValueKind.QWord:
                    Uint64Value = br.ReadUInt64();
                    break;
                case Microsoft.Win32.RegistryValueKind.Binary:
                    int length = br.ReadInt32();

                    // ReadBytes can return fewer than length bytes at the end of the stream.
                    BinaryValue = br.ReadBytes(length);
                    break;
            }
        }
    }
}
