/*
 * Runs one SQL statement for an action against a data provider. ExecuteAsync first resolves the
 * provider by id, falling back to the primary one. It then rewrites the SQL in a single regex
 * pass, and that pass also fills the dictionary of tag values. Only after that does it get a
 * connection from CreateConnection, open it, bind one parameter per dictionary entry, run the
 * statement as a non-query and log the affected-row count. The rewrite must finish before the
 * parameter loop, because that loop reads only what the rewrite collected.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformShared.Protocols.Roap;

namespace ServerManagerService
{
    /// <summary>
    /// Runs the action's SQL against a data provider (the primary one when none is named). Each
    /// {TAG} in the SQL becomes a parameter @TAG whose value is the tag's text for the action data,
    /// so values never become part of the SQL text.
    /// </summary>
    public class DatabaseActionService : BaseActionService
    {
        /// <summary>
        /// Matches a brace pair around uppercase letters, digits and underscores only: "{NAME}"
        /// matches, while "{name}" or "{A-B}" stay in the SQL as literal text.
        /// </summary>
        private static readonly Regex TagRegex = new Regex(@"\{([A-Z0-9_]+)\}", RegexOptions.Compiled);

        public DatabaseActionService(Sender sender, ISenderLogger logger, BaseExecutable executable) : base(sender, logger, executable) { }

        /// <summary>
        /// Picks the connection class from the runtime type of the provider's TypeModel and returns
        /// it unopened; the caller opens and disposes it.
        /// </summary>
        private static DbConnection CreateConnection(DataProviderModel dataProvider)
        {
            switch (dataProvider.TypeModel)
            {
                case MySqlDataProviderModel mySql:
                    return new MySqlConnection(new MySqlConnectionStringBuilder
                    {
                        Server = mySql.Host,
                        Database = mySql.Database,
                        UserID = mySql.UserName,
                        Password = mySql.Pswd,
                        ConnectionTimeout = (uint)mySql.ConnectionTimeout
                    }.ConnectionString);
                case SqlServerDataProviderModel sqlServer:
                    // With integrated security the user and password are forced empty; otherwise a
                    // null user or password becomes an empty string.
                    return new SqlConnection(new SqlConnectionStringBuilder
                    {
                        DataSource = sqlServer.Host,
                        InitialCatalog = sqlServer.Database,
                        IntegratedSecurity = sqlServer.IntegratedSecurity,
                        UserID = sqlServer.IntegratedSecurity ? string.Empty : sqlServer.UserName ?? string.Empty,
                        Password = sqlServer.IntegratedSecurity ? string.Empty : sqlServer.Pswd ?? string.Empty,
                        Encrypt = sqlServer.Encrypt,
                        ConnectTimeout = sqlServer.ConnectionTimeout
                    }.ConnectionString);
                case SqliteDataProviderModel sqlite:
                    return new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = sqlite.Path }.ConnectionString);
                default:
                    // Any other provider model type throws, naming the provider's Type.
                    throw new System.NotSupportedException(Resources.ERROR.AppendKvp(Resources.TYPE, dataProvider.Type));
            }
        }

        protected override async Task ExecuteAsync(ActionModel model, BaseModel typeModel, ActionData data)
        {
            var databaseModel = TypeModel<DatabaseActionModel>(model);
            // An id of zero or less means "no provider chosen" and selects the primary provider.
            var dataProvider = databaseModel.DataProviderId > 0
                ? DataProvidersObject.Instance.dat.GetItem(databaseModel.DataProviderId)
                : DataProvidersObject.Instance.dat.PrimaryModel;
            // Reached when the id matches no provider or there is no primary one; the message
            // carries the id, which is 0 or negative in the primary case.
            if (dataProvider == null)
                throw new System.Exception(Resources.ERROR_OBJECT_NOT_FOUND.AppendKvp(Resources.ID, databaseModel.DataProviderId));

            var values = new Dictionary<string, string>();
            // A null Sql gives empty command text. Example: "UPDATE t SET a={NAME} WHERE b={NAME}"
            // becomes "UPDATE t SET a=@NAME WHERE b=@NAME", with a single entry NAME.
            var sql = TagRegex.Replace(databaseModel.Sql ?? string.Empty, m =>
            {
                var tag = m.Groups[1].Value;
                // A repeated tag is evaluated and stored once, so each distinct tag yields exactly
                // one parameter. The whole match, such as "{NAME}", goes to ReplaceTags.
                if (!values.ContainsKey(tag))
                    values.Add(tag, data.ReplaceTags(m.Value));
                return "@" + tag;
            });

            using (var connection = CreateConnection(dataProvider))
            {
                await connection.OpenAsync();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    // The timeout comes from the provider's settings, not from the action.
                    command.CommandTimeout = dataProvider.TypeModel.CommandTimeout;
                    foreach (var kvp in values)
                    {
                        var parameter = command.CreateParameter();
                        parameter.ParameterName = "@" + kvp.Key;
                        // A null tag text is sent as DBNull rather than as a missing value.
                        parameter.Value = (object)kvp.Value ?? System.DBNull.Value;
                        command.Parameters.Add(parameter);
                    }
                    var rows = await command.ExecuteNonQueryAsync();
                    Log(Level.Debug, Resources.COUNT.AppendKvp(Resources.COUNT, rows));
                }
            }
        }
    }
}
