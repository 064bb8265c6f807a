/*
 * Holds a SQL command and the id of the data provider whose SQL Server runs it, and carries both
 * through a binary stream after the base template fields, in one fixed order each way.
 */
using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Runs a SQL command on the SQL Server of a data provider.
    /// </summary>
    [Serializable]
    public class SqlServerTaskModel : BaseTemplateTypeModel
    {
        public uint DataProviderId { get; set; }
        public string Command { get; set; }

        public SqlServerTaskModel() { }
        public SqlServerTaskModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.SqlServerTask;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            // Reads must mirror SerializeOut: base fields, then the id as four bytes, then the
            // command.
            DataProviderId = br.ReadUInt32();
            Command = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(DataProviderId);
            bw.WriteString(Command);
        }
    }
}
