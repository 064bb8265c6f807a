using System.Collections.Generic;
using System.Linq;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The columns a summary report adds for a template's own values (after the status columns):
    /// those of the report's options for the template's type; none when it has no options.
    /// </summary>
    public static class SummaryReportTemplateExtensions
    {
        public static IEnumerable<DataColumnEx> GetSummaryDataColumns(this TemplateModel templateModel, SummaryReportGroupOptionsModel optionsModel)
        {
            if (optionsModel == null)
                return Enumerable.Empty<DataColumnEx>();
            return optionsModel.ColumnsModel.Columns.Items.Select(c => new DataColumnEx(c.Key, c.Name ?? c.Key, c.DataType, c.Enabled));
        }
    }
}
