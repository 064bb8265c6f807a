/*
 * Keeps the persisted per-file state for a digital-signature monitor bound to one host and
 * template. It builds a monitor instance for its own runs and creates the stored result and
 * item-result models. Refresh rebuilds the tracked file items from the current host and template
 * records.
 */
using System;
using System.Threading;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    public class DigitalSignatureMonitorStateDat : BaseFileCollectionMonitorStateDat<NameItemModel, DigitalSignatureMonitorResultModel, DigitalSignatureMonitorItemResultModel>
    {
        protected override byte Version => 1;
        public DigitalSignatureMonitorStateDat(HostModel hostModel, TemplateModel templateModel, CancellationTokenSource cts)
            : base(hostModel, templateModel, cts) { }
        protected override BaseMonitor CreateMonitor()
        {
            // IsCalledFromSelf marks the monitor as created by this state object rather than by a
            // normal scheduled run, and its output is reported to MonitorsObject.Instance.
            var monitor = new DigitalSignatureMonitor(HostModel, TemplateModel, DateTime.Now, MonitorsObject.Instance) { IsCalledFromSelf = true };
            return monitor;
        }
        public override void Refresh(BaseMonitor monitor)
        {
            // The host and template are looked up again by Id from the shared stores, so edits are
            // picked up. Deleting either one clears every tracked item.
            lock (implss)
            {
                var hostModel = HostsObject.Instance.dat.GetItem(HostModel.Id);
                if (hostModel == null)
                    implss.Clear();
                else
                {
                    HostModel = hostModel;
                    var templateModel = TemplatesObject.Instance.dat.GetItem(TemplateModel.Id);
                    if (templateModel == null)
                        implss.Clear();
                    else
                    {
                        TemplateModel = templateModel;
                        // A disabled template or a type model of another kind returns without
                        // clearing, so items already tracked are kept.
                        if (!TemplateModel.ExecutionEnabledModel.Enabled) return;
                        if (!(TemplateModel.TypeModel is DigitalSignatureMonitorModel model)) return;
                        Refresh(monitor, model.FilesModel);
                    }
                }
            }
        }
        protected override DigitalSignatureMonitorResultModel CreateRM() => new DigitalSignatureMonitorResultModel();
        protected override DigitalSignatureMonitorResultModel CreateRM(DigitalSignatureMonitorResultModel model) => new DigitalSignatureMonitorResultModel(model);
        protected override SResultModel CreateSRM(string key, string fileName, DateTime startTime)
        {
            // The run's start time is stored as the item's EndTime.
            BaseResultModel model = new DigitalSignatureMonitorItemResultModel(key, fileName);
            model.EndTime = startTime;
            return new SResultModel(model);
        }
        /// <summary>
        /// No node model is produced for this monitor type.
        /// </summary>
        protected override NodeModel CreateNodeModel(TemplateModel templateModel, string key, string fileName) => null;
    }
}
