/*
 * Supplies concrete result objects to a generic base class: per-item results built from a mask,
 * optionally with a file name, and an overall result whose flags are fixed here. The constructor
 * passes every argument unchanged to the base.
 */
using XPlatformShared;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System.Threading;

namespace ServerManagerAgent
{
    public class TextLogMonitorService : BaseTextLogMonitorService<LogMonitorModel, TextLogMonitorModel, TextLogMonitorItemModel, TextLogMonitorItemResultModel>
    {
        public TextLogMonitorService(ConnectionData cd, object sender, HostModel h, HelloResponseModel m, TemplateModel t, LogMonitorModel tm, ISenderLogger l, CancellationTokenSource cts)
            : base(cd, sender, h, m, t, tm, l, cts)
        {
        }

        protected override TextLogMonitorItemResultModel CreateItemResultModel(string mask)
        {
            return new TextLogMonitorItemResultModel(mask);
        }

        protected override TextLogMonitorItemResultModel CreateItemResultModel(string mask, string fileName)
        {
            return new TextLogMonitorItemResultModel(mask, fileName);
        }

        protected override SResultModel CreateResultModel()
        {
            // The flags are OR-ed into one value, so each new result carries all six at once;
            // removing one changes every result this service creates.
            return new SResultModel(ResultTypes.Success | ResultTypes.AlertIfResultEmpty | ResultTypes.SendPreviousAlertId | ResultTypes.AlertIfResponseIsNotExist | ResultTypes.AlertIfInternalError | ResultTypes.ClearAlertsIfResponseIsGood);
        }
    }
}
