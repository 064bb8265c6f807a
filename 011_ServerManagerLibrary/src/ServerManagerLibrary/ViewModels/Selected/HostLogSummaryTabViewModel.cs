namespace ServerManagerLibrary
{
    /// <summary>A view model the console's template selectors pick a view for (DashboardTemplateSelector, TabItemSelector).</summary>
    public class HostLogSummaryTabViewModel : BaseViewModel
    {
        /// <summary>The date range the summary reads (a DateRangeTypes value); HostLogSummaryTabView keeps it in the user's settings.</summary>
        public byte DateRangeId { get; set; }
    }
}
