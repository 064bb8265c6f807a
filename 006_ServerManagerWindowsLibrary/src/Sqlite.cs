/*
 * Adapts SqliteBase to IDataProvider by opening the database at the model's file path with its
 * timeouts. Explicit interface members expose the base Host and Database.
 */
namespace ServerManagerWindowsLibrary
{
	using ServerManagerLibrary;
	using System.Threading;
	using XPlatformShared;
	using XPlatformWindowsShared.Data;

	public class Sqlite : SqliteBase, IDataProvider
	{
		public Sqlite(SqliteDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken) : base(model.Path, model.ConnectionTimeout, model.CommandTimeout, cancellationToken)
		{
		}

		string IDataProvider.Host => this.Host;

		string IDataProvider.Database => this.Database;
	}
}
