/*
 * Provides the common base for monitor services that run one asynchronous check against a host
 * using a typed template model. Derived classes implement ExecuteAsync and may override Dispose.
 * The logging helpers pass each message to the injected logger, tagged with Sender, and do nothing
 * when no logger was given.
 */
using System.Collections.Generic;
using System.Management;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerWindowsLibrary
{
	public abstract class BaseMonitorService<T> : System.IDisposable where T : BaseTemplateTypeModel
	{
		#region Properties
		protected ISenderLogger Logger { get; private set; }

		protected HostModel Host { get; private set; }
		protected T typeModel { get; private set; }

		public ManagementScope ManagementScope { get; set; }

		#endregion

		public bool Retry { get; set; }

		public object Sender { get; set; }

		protected BaseMonitorService(object sender, HostModel h, T m, ISenderLogger l)
		{
			Sender = sender;
			Host = h;
			typeModel = m;
			Logger = l;
		}
		public abstract Task<SResultModel> ExecuteAsync();

		public virtual void Dispose()
		{
		}
		protected void Log(Level level, string message)
		{
			if (Logger != null)
			{
				Logger.Log(Sender, level, message);
			}
		}
		protected void Log(Level level, string message, Dictionary<string, object> kvps)
		{
			Logger?.Log(Sender, level, message, kvps);
		}
	}
}
