using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A SQL Server task as the service hands it to an agent, with its data provider.
    /// </summary>
    [Serializable]
    public class SqlServerTaskAgentModel : SqlServerTaskModel
    {
        public DataProviderModel DataProviderModel { get; set; } = new DataProviderModel();

        public SqlServerTaskAgentModel() { }
        public SqlServerTaskAgentModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            DataProviderModel = new DataProviderModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            DataProviderModel.SerializeOut(bw);
        }
    }
}
