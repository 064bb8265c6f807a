using ServerManagerLibrary;
using System;
using System.Threading;
using XPlatformShared;

namespace ServerManagerService
{
	/// <summary>
	/// The audit table of a data provider; audits are kept in SQLite databases.
	/// </summary>
	public static class AuditTableFactory
	{
		public static IAuditTable Create(DataProviderModel dpModel, ISenderLogger logger, CancellationToken cancellationToken)
		{
			switch (dpModel.TypeModel)
			{
				case SqliteDataProviderModel sqlite:
					return new SqliteAuditTable(sqlite, logger, cancellationToken);
				default:
					throw new NotImplementedException();
			}
		}
	}
}
