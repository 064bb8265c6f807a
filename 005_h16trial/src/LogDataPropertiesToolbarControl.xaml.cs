using System.Windows.Controls;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for LogDataPropertiesToolbarControl.xaml
    /// </summary>
    public partial class LogDataPropertiesToolbarControl : StackPanel
    {
        #region constructor
        /// <summary>
        /// Horizontal toolbar strip with no items of its own.
        /// </summary>
        public LogDataPropertiesToolbarControl()
        {
            InitializeComponent();
        }
        #endregion
    }
}
