using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The content of a summary report: one tab per group of its SummaryReportContentModel (a host, a template or a
    /// template type), shown like a table report's tables (TableReportDocView).
    /// </summary>
    public class SummaryReportContentViewModel : TableReportContentViewModel
    {
        public SummaryReportContentViewModel(ReportModel reportModel, SummaryReportContentModel contentModel)
            : base(reportModel, new TableReportContentModel(contentModel.GroupModels.Select(g => g.DataTable)))
        {
        }
    }
}
