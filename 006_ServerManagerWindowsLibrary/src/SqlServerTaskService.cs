using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerWindowsLibrary
{
    /// <summary>
    /// Runs the model's SQL command on the SQL Server of the data provider; OK with the number of
    /// rows it affected. A failure to connect or run throws, and the caller records it.
    /// </summary>
    public class SqlServerTaskService : BaseMonitorService<SqlServerTaskModel>
    {
        private readonly DataProviderModel dataProviderModel;
        private readonly CancellationTokenSource cts;

        public SqlServerTaskService(object sender, HostModel h, SqlServerTaskModel m, DataProviderModel dataProviderModel, ISenderLogger l, CancellationTokenSource cts) :
            base(sender, h, m, l)
        {
            this.dataProviderModel = dataProviderModel;
            this.cts = cts;
        }

        public override Task<SResultModel> ExecuteAsync()
        {
            var srm = new SResultModel(typeModel.ResultType);
            var rm = (SqlServerTaskResultModel)srm.ResultModel;

            using (var sqlServer = new SqlServer((SqlServerDataProviderModel)dataProviderModel.TypeModel, null, cts.Token))
            {
                rm.RowsAffected = sqlServer.ExecuteNonQuery(typeModel.Command);
                rm.Message = Resources.COMMAND.AppendKvps(new Dictionary<string, object> { { Resources.HOST, sqlServer.Host }, { Resources.ROWS_AFFECTED, rm.RowsAffected } });
            }
            rm.State = ResultState.OK;
            rm.EndTime = DateTime.Now;
            return Task.FromResult(srm);
        }
    }
}
