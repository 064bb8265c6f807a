/*
 * Reads a registry key tree depth first; each node is a name, an Int32 child count, then its
 * children in turn.
 */
using System.IO;

namespace ServerManager.Lib.Registry
{
    public class RegistryTree
    {
        public string node;
        public RegistryTree parentKey;
        public RegistryTree[] subKeys;

        public RegistryTree(string node, RegistryTree parentKey)
        {
            this.node = node;
            this.parentKey = parentKey;
        }

        public RegistryTree(BinaryReader br)
        {
            node = br.ReadString();

            int count = br.ReadInt32();

            subKeys = new RegistryTree[count];

            for (int i = 0; i < subKeys.Length; i++)
                subKeys[i] = new RegistryTree(br, this);
        }

        /// <summary>
        /// Runs the reading constructor first, so the whole subtree exists before parentKey is set.
        /// A root read without this overload keeps a null parent.
        /// </summary>
        public RegistryTree(BinaryReader br, RegistryTree parentKey) : this(br)
        {
            this.parentKey = parentKey;
        }
    }
}
