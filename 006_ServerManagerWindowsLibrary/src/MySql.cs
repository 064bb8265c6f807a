/*
 * Adapts MySqlBase to IDataProvider. The constructor unpacks the model's host, database,
 * credentials and timeouts, and the explicit interface members expose the base Host and Database.
 */
namespace ServerManagerWindowsLibrary
{
	using ServerManagerLibrary;
	using System.Threading;
	using XPlatformShared;
	using XPlatformWindowsShared.Data;

	public class MySql : MySqlBase, IDataProvider
	{
		public MySql(MySqlDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken) : base(model.Host, model.Database, model.UserName, model.Pswd, model.ConnectionTimeout, model.CommandTimeout, cancellationToken)
		{
		}

		string IDataProvider.Host => this.Host;

		string IDataProvider.Database => this.Database;
	}
}
