/*
 * Closes the generic text-log reader over the consolidation model types, so reading, positioning
 * and parsing all come from the base class. Its factories create consolidation item results, from
 * the mask alone or from mask and file name. They also create a TEXT_LOG_CONSOLIDATION result
 * model, which ExecuteAsync casts to a list collection result.
 */
using ServerManagerLibrary;
using System.Threading;
using XPlatformShared;
using XPlatformShared.IO;

namespace ServerManagerAgent
{
    public class TextLogConsolidationService : BaseTextLogMonitorService<LogConsolidationModel, TextLogConsolidationModel, TextLogConsolidationItemModel, TextLogConsolidationItemResultModel>
    {
        public TextLogConsolidationService(ConnectionData cd, object sender, HostModel h, HelloResponseModel m, TemplateModel t, LogConsolidationModel tm, ISenderLogger l, CancellationTokenSource cts) : base(cd, sender, h, m, t, tm, l, cts)
        {
        }

        protected override TextLogConsolidationItemResultModel CreateItemResultModel(string mask)
        {
            return new TextLogConsolidationItemResultModel(mask);
        }

        protected override TextLogConsolidationItemResultModel CreateItemResultModel(string mask, string fileName)
        {
            return new TextLogConsolidationItemResultModel(mask, fileName);
        }

        protected override SResultModel CreateResultModel()
        {
            return new SResultModel(ResultTypes.TEXT_LOG_CONSOLIDATION);
        }
    }
}
