/*
 * Builds the metadata and message text for actions on a Win32 process monitor result.
 * SimpleMetaData extends the base metadata with the result's own metadata and its formatted
 * process values. Message falls back to the short message followed by that metadata as text when
 * no explicit message is set.
 */
using ServerManagerLibrary;
using System.Collections.Generic;
using System.Management;
using System.Text;
using XPlatformShared.Data;

namespace ServerManagerService
{
	public class Win32ProcessActionData : MonitorActionData
	{
		private Win32ProcessMonitorResultModel rm;
		public Win32ProcessActionData(ExecutableState state, BaseMonitor monitor, SResultModel srm) : base(state, monitor.Model, srm)
		{
			rm = (Win32ProcessMonitorResultModel)srm.ResultModel;
		}
		protected override Dictionary<string, object> SimpleMetaData
		{
			get
			{
				var smd = base.SimpleMetaData;
				// Nothing is added when Values is null or empty, even if MetaData has entries.
				if (rm.Values != null && rm.Values.Count > 0)
				{
					if (rm.MetaData != null && rm.MetaData.Count > 0)
					{
						var state = rm.State;
						if (state == ResultState.EXECUTION_TRIGGER || state == ResultState.NORMAL)
						{
							smd.Add(Resources.TEMPLATE_RESOURCE_MONITOR, Resources.EXECUTABLE_STATE_TRIGGERED);
						}
						// Result metadata overwrites base entries that have the same key.
						foreach (var item in rm.MetaData)
						{
							if (smd.ContainsKey(item.Key))
							{
								smd[item.Key] = item.Value;
							}
							else
							{
								smd.Add(item.Key, item.Value);
							}
						}
					}
					foreach (var item in rm.Values)
					{
						var value = CIMWin32Process.Format(item.Key, item.Value.Value);
						// Unlike the metadata loop, values are added with Add, so a proper-cased
						// key already in the dictionary raises ArgumentException.
						smd.Add(item.Key.ToProperCase(), value);
					}
				}
				return smd;
			}
		}
		public override Dictionary<string, object> MetaData
		{
			get
			{
				// The extended metadata is used only when the result has its own metadata;
				// otherwise the base metadata is returned.
				if (rm.MetaData != null && rm.MetaData.Count > 0)
				{
					return SimpleMetaData;
				}
				return base.MetaData;
			}
		}
		public override string Message 
		{ 
			get
			{
				// The fallback text is rebuilt on every get and is not stored in message.
				if (string.IsNullOrEmpty(message))
				{
					StringBuilder sb = new StringBuilder(4096);
					if (!string.IsNullOrEmpty(shortMessage))
					{
						sb.Append(shortMessage);
						sb.AppendLine();
					}
					sb.Append(SimpleMetaData.ToAscii());
					return sb.ToString();
				}
				return message;
			}
			set
			{
				message = value;
			}
		}
	}
}
