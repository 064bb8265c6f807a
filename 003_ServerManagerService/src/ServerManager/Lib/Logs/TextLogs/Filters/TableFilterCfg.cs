/*
 * Reads a delimited text log filter. The base constructor first reads the complex filter head and
 * the whole criteria tree. This constructor then reads its own version, an optional first record
 * index, a delimiter and up to 255 column descriptions.
 */
using ServerManager.Lib.Filters;
using ServerManager.Lib.Filters.Complex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerManager.Lib.Logs.TextLogs.Filters
{
    public class TableFilterCfg : Logs.Filters.BaseComplexFilterCfg
    {
        string delimiter;
        ushort firstRecordIndex;

        List<ColumnFilterCfg> columnFilterCfgs = new List<ColumnFilterCfg>();

        const byte VERSION_1 = 1;
        const byte VERSION_2 = 2;

        const int MAX_TEST_LENGTH = 1048576;
        const int MAX_ENTRIES = 100;

        public TableFilterCfg(BinaryReader br) : base(br)
        {
            byte version = br.ReadByte();

            // Versions 1 and 2 are accepted. Version 1 has no first record index, so
            // FirstRecordIndex stays 0.
            if (version > VERSION_2 || version == 0)
                throw new Exception("TableFilterCfg: Invalid version");

            if(version > VERSION_1)
                firstRecordIndex = br.ReadUInt16();

            delimiter = br.ReadString();

            byte count = br.ReadByte();
            for (int i = 0; i < count; i++)
            {
                columnFilterCfgs.Add(new ColumnFilterCfg(br));
            }
        }

        public override FilterTypes Type
        {
            get { return FilterTypes.CSV; }
        }

        public string Delimiter
        {
            get
            {
                return delimiter;
            }
        }
        public ushort FirstRecordIndex
        {
            get
            {
                return firstRecordIndex;
            }
        }

        public List<ColumnFilterCfg> ColumnFilterCfgs
        {
            get
            {
                // Each call builds a new list sorted by Index, so edits to the result do not reach
                // the stored list; OrderBy keeps read order for equal indexes.
                return columnFilterCfgs.OrderBy(i => i.Index).ToList();
            }
        }

        public override BaseCriteriaGroup CreateCriteriaGroup(BaseCriteriaGroup parent, BinaryReader br)
        {
            return new ServerManager.Lib.Logs.Filters.CriteriaGroup(parent, br);
        }
    }
}
