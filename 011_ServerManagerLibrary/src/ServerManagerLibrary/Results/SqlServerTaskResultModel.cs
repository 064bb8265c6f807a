/*
 * Records how many rows a SQL Server command affected and carries that count through a binary
 * stream after the base result's fields.
 */
using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// How many rows the command affected.
    /// </summary>
    [Serializable]
    public class SqlServerTaskResultModel : BaseResultModel
    {
        public int RowsAffected { get; set; }

        public SqlServerTaskResultModel() { }
        public SqlServerTaskResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            // A four-byte integer, matching bw.Write(RowsAffected) in SerializeOut.
            RowsAffected = br.ReadInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(RowsAffected);
        }
    }
}
