using ServerManagerLibrary;
using System.Windows.Input;

namespace ServerManager
{
    public partial class MetaDataGrid
    {
        MetaDataModel VM => DataContext as MetaDataModel;

        public MetaDataGrid()        
        {
            InitializeComponent();
        }   

        /// <summary>
        /// Both the click handler and the command handler route to the single Copy method.
        /// </summary>
        public void Copy(object sender, System.Windows.RoutedEventArgs e)
        {
            Copy();
        }

        private void Copy(object sender, ExecutedRoutedEventArgs e)
        {
            Copy();
        }

        public void Copy()
        {
        }
    }
}
