/*
 * Implements a scheduled database check. The constructor caches the template's typed settings.
 * ExecuteWithResult opens the connection made by CreateConnection and runs the query with the
 * monitor's cancellation token. It reads every row so it can count them, but keeps only the first
 * column of the first row as the value. It then builds the message and compares the value with the
 * threshold when Trigger is on. Connection and query exceptions are not caught here; they leave
 * ExecuteWithResult.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Connects to a database (SQL Server, MySQL, Oracle or ODBC) with the template's connection
    /// string and runs its query. The first column of the first row is the value; with Trigger on,
    /// a value that meets the comparison is critical. A failed connection or query is an error.
    /// </summary>
    public class DatabaseMonitor : BaseFunctionMonitor
    {
        /// <summary>The invariant name of the framework's Oracle client (System.Data.OracleClient).</summary>
        private const string ORACLE_PROVIDER = "System.Data.OracleClient";

        /// <summary>
        /// Set by a cast in the constructor, so a template whose TypeModel is not a
        /// DatabaseMonitorModel fails with InvalidCastException at construction.
        /// </summary>
        private readonly DatabaseMonitorModel typeModel;

        public DatabaseMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
            typeModel = (DatabaseMonitorModel)template.TypeModel;
        }

        public override ResultTypes ResultType => ResultTypes.Database;

        /// <summary>
        /// Returns an unopened connection. Oracle goes through the provider factory by invariant
        /// name, so GetFactory throws if that provider is not registered.
        /// </summary>
        private DbConnection CreateConnection()
        {
            switch (typeModel.DatabaseType)
            {
                case DatabaseMonitorTypes.SqlServer:
                    return new SqlConnection(typeModel.ConnectionString);
                case DatabaseMonitorTypes.MySql:
                    return new MySqlConnection(typeModel.ConnectionString);
                case DatabaseMonitorTypes.Odbc:
                    return new OdbcConnection(typeModel.ConnectionString);
                case DatabaseMonitorTypes.Oracle:
                    {
                        var connection = DbProviderFactories.GetFactory(ORACLE_PROVIDER).CreateConnection();
                        connection.ConnectionString = typeModel.ConnectionString;
                        return connection;
                    }
            }
            // Reached for any DatabaseType without a case; the exception text is the enum name.
            throw new NotSupportedException(typeModel.DatabaseType.ToString());
        }

        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            var srm = Template.TypeModel.CreateResult();
            var rm = (DatabaseMonitorResultModel)srm.ResultModel;
            // Started before the connection opens, so ResponseTime covers connecting, executing
            // and reading every row.
            var watch = Stopwatch.StartNew();

            using (var connection = CreateConnection())
            {
                Log(Level.Verbose, Resources.CONNECTION_OPENING.AppendKvp(Resources.DATABASE, typeModel.DatabaseType));
                // The base class's token lets a cancelled run stop while opening, executing or
                // reading.
                await connection.OpenAsync(cts.Token);
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = typeModel.Query;
                    command.CommandTimeout = typeModel.Timeout;
                    using (var reader = await command.ExecuteReaderAsync(cts.Token))
                    {
                        while (await reader.ReadAsync(cts.Token))
                        {
                            // Only the first row sets Value; later rows are only counted. Example:
                            // three rows with 5, 7 and 9 give Value "5" and RowCount 3. With no
                            // rows, Value is never assigned.
                            if (rm.RowCount == 0 && reader.FieldCount > 0)
                            {
                                // A database NULL becomes a null Value. Invariant culture keeps
                                // 1.5 as "1.5" on any server locale.
                                rm.Value = reader.IsDBNull(0) ? null : Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture);
                            }
                            rm.RowCount++;
                        }
                    }
                }
            }
            rm.ResponseTime = watch.ElapsedMilliseconds;
            rm.Message = $"{Resources.VALUE}: {rm.Value}  {Resources.ROWS}: {rm.RowCount}  {Resources.RESPONSE_TIME}: {rm.ResponseTime} ms";

            // With Trigger off the result is always OK, whatever the value.
            if (typeModel.Trigger && ValueComparer.IsMatch(typeModel.OperandType, rm.Value, typeModel.Value, false, false))
            {
                // Records the comparison as text, the operand type followed by the configured
                // value.
                rm.Threshold = $"{typeModel.OperandType} {typeModel.Value}";
                rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, new Dictionary<string, object>
                {
                    { Resources.VALUE, rm.Value },
                    { Resources.THRESHOLD, rm.Threshold },
                });
                rm.State = ResultState.Critical;
            }
            else
            {
                rm.State = ResultState.OK;
            }
            rm.EndTime = DateTime.Now;
            return srm;
        }
    }
}
