using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for EvaluationDocView.xaml
    /// </summary>
    public partial class EvaluationDocView : BaseDocumentView
    {
        #region constructor
        /// <summary>
        /// Shows the evaluation page in the embedded browser and hands every link the page follows
        /// to the default browser.
        /// </summary>
        public EvaluationDocView()
        {
            InitializeComponent();

            Loaded += Control_Loaded;
            htmlViewer.Navigating += HtmlViewer_Navigating1;
        }       
        private void Control_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first so the page is built only once, even if the view is loaded again.
            Loaded -= Control_Loaded;
            try
            {
                //set the DataContext property before accessing the DataContext of your control
                if (DataContext is ServerManagerLibrary.EvaluationDocViewModel ctrl)
                {
                    ctrl.InitializationComplete();
                    string html;
                    if (!ctrl.IsDemoExpired)
                    {
                        html = Properties.Resources.evaluation_template;
                        // Placeholders are replaced as literal text, so the template must contain
                        // these exact tags.
                        html = html.Replace("<eval_days />", ctrl.DemoDaysRemaining.ToString());
                        html = html.Replace("<eval_count />", ctrl.MaxNodeCount.ToString());
                    }
                    else
                    {
                        html = Properties.Resources.evaluation_expired_template;
                    }
                    // Navigating to a string raises Navigating with a null Uri, so this call is
                    // not cancelled below.
                    htmlViewer.NavigateToString(html);
                }
            }
            catch (Exception ex)
            {
                ServerManagerLibrary.Commands.DisplayException.Invoke(ex);
            }
        }
        private void HtmlViewer_Navigating1(object sender, NavigatingCancelEventArgs e)
        {
            try
            {
                // Only real link targets open externally; cancelling keeps the embedded viewer on
                // the generated page.
                if (e.Uri != null)
                {
                    Process.Start(new ProcessStartInfo { FileName = e.Uri.ToString() });
                    e.Cancel = true;
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
