using System.Windows;
using System.Windows.Controls;

namespace ServerManager
{
    /// <summary>
    /// Chooses the view for a tool pane from the runtime type of its view model, and the first
    /// match wins. An unmatched or null item, or a template left unset in XAML, yields null.
    /// </summary>
    public class ToolItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate                 ExplorerTemplate                    { get; set; }
        public DataTemplate                 ServerOutputTemplate                { get; set; }
        public DataTemplate                 MessageWindowTemplate               { get; set; }
        public DataTemplate                 VerboseWindowTemplate               { get; set; }
        public DataTemplate                 HistoryWindowTemplate               { get; set; }
        public DataTemplate                 SelectAssignmentsTemplate           { get; set; }
        public DataTemplate                 SelectHostAssignmentsTemplate       { get; set; }
        public DataTemplate                 TemplateTestTemplate                { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if( item is ServerManagerLibrary.ExplorerViewModel                      ) return this.ExplorerTemplate                  ;
            if( item is ServerManagerLibrary.ServerOutputViewModel                  ) return this.ServerOutputTemplate              ;
            if( item is ServerManagerLibrary.MessageWindowViewModel                 ) return this.MessageWindowTemplate             ;
            if( item is ServerManagerLibrary.VerboseWindowViewModel                 ) return this.VerboseWindowTemplate             ;
            if( item is ServerManagerLibrary.HistoryToolItemViewModel               ) return this.HistoryWindowTemplate             ;
            // Template and report assignment panes share one view, while host assignments have
            // their own.
            if( item is ServerManagerLibrary.SelectTemplateAssignmentsToolItemViewModel ||
                item is ServerManagerLibrary.SelectReportAssignmentsToolItemViewModel ) return this.SelectAssignmentsTemplate         ;
            if( item is ServerManagerLibrary.SelectHostAssignmentsToolItemViewModel ) return this.SelectHostAssignmentsTemplate     ;            
            if( item is ServerManagerLibrary.TemplateTestToolItemViewModel ) return this.TemplateTestTemplate     ;

            return null;
        }
    }
}
