using System;
using System.Windows;
using System.Windows.Controls;

using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for EmailDocView.xaml
    /// </summary>
    public partial class EmailDocView : BaseDocumentView
    {
        public EmailDocView()
        {
            InitializeComponent();

            Loaded += new RoutedEventHandler(UserControl_Loaded);
        }
        
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Detaches first so InitializationComplete runs once, even if the view is unloaded and
            // loaded again. It runs on Loaded so the DataContext has been assigned by then.
            Loaded -= new RoutedEventHandler(UserControl_Loaded);

            try
            {
                BaseViewModel vm = DataContext as BaseViewModel;
                if (null != vm)
                {
                    vm.InitializationComplete();
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void InsertSubjectVariable(object sender, RoutedEventArgs e)
        {
            try
            {
                // Null means no action-object type is specified, so the tag picker is not limited
                // to one type. The chosen tag is inserted into the subject box.
                SelectTagUtil.Set(this, this.txtSubject, (ActionObjectTypes?)null);
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
    }
}
