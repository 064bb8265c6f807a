/*
 * Reads a database action's settings from a binary stream: the target data provider id, a table
 * name and a clear flag, exposed through read-only properties.
 */
using System;
using System.IO;

namespace ServerManager.Lib.Actions.Database
{
    public class DatabaseCfg : BaseActionCfg
    {
        private const byte VERSION_1 = 1;

        // Serialized
        private string table;
        private bool clear;
        private uint dataProviderId;

        #region Public Properties

        public DatabaseCfg(BinaryReader br)
            : base()
        {
            byte version = br.ReadByte();
            // Only block version 1 exists; 0 or anything above 1 throws before any field is read.
            if ((version > VERSION_1) || (version == 0)) throw new Exception("DatabaseCfg: Invalid version");

            // The stream order is the provider id (4 bytes), then a length-prefixed table string,
            // then a one-byte flag, which is not the order the fields are declared in.
            dataProviderId = br.ReadUInt32();
            table = br.ReadString();
            clear = br.ReadBoolean();
        }

        /// <summary>
        /// Type of action config.
        /// </summary>
        public override ActionTypes Type
        {
            get { return ActionTypes.Database; }
        }

        /// <summary>
        /// Table name.
        /// </summary>
        public string Table
        {
            get { return table; }
        }

        /// <summary>
        /// Clear out the table.
        /// </summary>
        public bool Clear
        {
            get { return clear; }
        }

        public uint DataProviderId
        {
            get { return dataProviderId; }
        }

        #endregion

    }
}
