/*
 * Holds the collection state for a text log backup template and rebuilds it from the current host
 * and template definitions on each Refresh. A timer tick creates a fresh monitor, and that
 * monitor's OnTimerCallback locks this state and calls Refresh. Refresh reloads the host and
 * template by id and passes the text log backup type model to the base Refresh.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Threading;
using XPlatformShared;

namespace ServerManagerService
{
	public class TextLogBackupStateDat : BaseFileCollectionMonitorStateDat<TextLogBackupItemModel, TextLogBackupResultModel, BaseFileResultModel>
	{
		protected override byte Version => 1;
		public TextLogBackupStateDat(HostModel hostModel, TemplateModel templateModel, CancellationTokenSource cts) : base(hostModel, templateModel, cts)
		{
		}
		protected override BaseMonitor CreateMonitor()
		{
			// Monitors created by the state itself are flagged IsCalledFromSelf.
			return new TextLogBackupMonitor(HostModel, TemplateModel, DateTime.Now, MonitorsObject.Instance) { IsCalledFromSelf = true };
		}
		public override void Refresh(BaseMonitor monitor)
		{
			// Locks implss so that the reload and the base Refresh do not interleave with other
			// code that locks the same collection.
			lock (implss)
			{
				var hostModel = HostsObject.Instance.dat.GetItem(HostModel.Id);
				// A deleted host or template clears all tracked items, while a disabled template
				// or a type other than text log backup returns without touching them.
				if (hostModel == null)
				{
					implss.Clear();
					return;
				}
				HostModel = hostModel;
				var templateModel = TemplatesObject.Instance.dat.GetItem(TemplateModel.Id);
				if (templateModel == null)
				{
					implss.Clear();
					return;
				}
				TemplateModel = templateModel;
				if (!TemplateModel.ExecutionEnabledModel.Enabled)
				{
					return;
				}
				if (!(TemplateModel.TypeModel is LogBackupModel logBackupModel))
				{
					return;
				}

				if (!(logBackupModel.TypeModel is TextLogBackupModel typeModel))
				{
					return;
				}

				Refresh(monitor, typeModel);
			}
		}
		protected override TextLogBackupResultModel CreateRM()
		{
			return new TextLogBackupResultModel();
		}
		protected override TextLogBackupResultModel CreateRM(TextLogBackupResultModel model)
		{
			return new TextLogBackupResultModel(model);
		}
		protected override SResultModel CreateSRM(string key, string fileName, DateTime startTime)
		{
			// The history entry's EndTime is set to the supplied start time.
			return new SResultModel(new BaseFileResultModel(key, fileName) { EndTime = startTime });
		}
		protected override NodeModel CreateNodeModel(TemplateModel templateModel, string key, string fileName)
		{
			// New nodes start as WAITING, and their text is a caption derived from the UNC file
			// name.
			return new NodeModel()
			{
				Id = templateModel.Id,
				State = ResultState.WAITING,
				Key = key,
				FileName = fileName,
				Text = Share.GetCaptionFromUnc(fileName),
				Type = NodeTypes.TEXT_LOG_FILE
			};
		}
		public void OnTimerCallback(DateTime dt, ISenderLogger logger)
		{
			var monitor = new TextLogBackupMonitor(this.HostModel, this.TemplateModel, dt, logger);
			monitor.OnTimerCallback(dt);
		}
	}
}
