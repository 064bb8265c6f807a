/*
 * Holds state for text-log consolidation and for text-log monitoring; the two classes differ only
 * in the monitor type they create and the model types they bind. Each timer callback builds a new
 * monitor stamped with the callback time and returns that monitor's run task. CreateMonitor
 * instead stamps the current time and logs to the shared MonitorsObject instance. Both store
 * results as text-log item results keyed by key and file name, with EndTime set to the given start
 * time.
 */
using ServerManagerLibrary;
using System;
using XPlatformShared;

namespace ServerManagerService
{
    public class TextLogConsolidationStateDat : BaseTextLogMonitorStateDat<LogConsolidationModel,
        TextLogConsolidationModel, TextLogConsolidationItemModel>
    {
        public TextLogConsolidationStateDat(HostModel hostModel, TemplateModel templateModel, System.Threading.CancellationTokenSource cts) : base(hostModel, templateModel, cts)
        {
        }

        /// <summary>
        /// A new monitor is made on each tick, so no monitor instance carries over between timer
        /// runs.
        /// </summary>
        public override System.Threading.Tasks.Task OnTimerCallbackAsync(DateTime dt, ISenderLogger logger)
        {
            TextLogConsolidationMonitor monitor = new TextLogConsolidationMonitor(HostModel, TemplateModel, dt, logger);
            return monitor.OnTimerCallbackAsync(dt);
        }

        protected override BaseMonitor CreateMonitor(HostModel hostModel, TemplateModel templateModel)
        {
            return new TextLogConsolidationMonitor(hostModel, templateModel, DateTime.Now, MonitorsObject.Instance);
        }

        protected override SResultModel CreateResultModel(string key, string fileName, DateTime startTime)
        {
            // Consolidation results also use TextLogMonitorItemResultModel, so both state holders
            // store the same result type.
            BaseResultModel resultItemModel = new TextLogMonitorItemResultModel(key, fileName)
            {
                EndTime = startTime
            };
            return new SResultModel(resultItemModel);
        }
    }

    public class TextLogMonitorStateDat : BaseTextLogMonitorStateDat<LogMonitorModel,
        TextLogMonitorModel, TextLogMonitorItemModel>
    {
        public TextLogMonitorStateDat(HostModel hostModel, TemplateModel templateModel, System.Threading.CancellationTokenSource cts) : base(hostModel, templateModel, cts)
        {
        }

        /// <summary>
        /// Same per-tick pattern as the consolidation holder, but it builds a TextLogMonitor.
        /// </summary>
        public override System.Threading.Tasks.Task OnTimerCallbackAsync(DateTime dt, ISenderLogger logger)
        {
            TextLogMonitor monitor = new TextLogMonitor(HostModel, TemplateModel, dt, logger);
            return monitor.OnTimerCallbackAsync(dt);
        }

        protected override BaseMonitor CreateMonitor(HostModel hostModel, TemplateModel templateModel)
        {
            return new TextLogMonitor(hostModel, templateModel, DateTime.Now, MonitorsObject.Instance);
        }

        protected override SResultModel CreateResultModel(string key, string fileName, DateTime startTime)
        {
            BaseResultModel resultItemModel = new TextLogMonitorItemResultModel(key, fileName) { 
                EndTime = startTime };
            return new SResultModel(resultItemModel);
        }
    }
}
