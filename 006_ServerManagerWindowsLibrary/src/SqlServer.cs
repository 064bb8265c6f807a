/*
 * Adapts SqlServerBase to IDataProvider. The constructor passes the model's host, credentials,
 * integrated-security, encryption, Unicode, pool-size and timeout settings to the base, and
 * explicit interface members expose its Host and Database.
 */
namespace ServerManagerWindowsLibrary
{
	using ServerManagerLibrary;
	using System.Threading;
	using XPlatformShared;
	using XPlatformWindowsShared.Data;

	public class SqlServer : SqlServerBase, IDataProvider
	{
		public SqlServer(SqlServerDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken) : base(model.Host, model.Database, model.IntegratedSecurity, model.UserName, model.Pswd, model.ConnectionTimeout, model.CommandTimeout, model.Encrypt, model.Unicode, model.MaxPoolSize, cancellationToken, null)
		{
		}

		string IDataProvider.Host => this.Host;

		string IDataProvider.Database => this.Database;
	}
}
