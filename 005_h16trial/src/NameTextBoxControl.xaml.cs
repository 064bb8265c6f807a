using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for NameTextBoxControl.xaml
    /// </summary>
    public partial class NameTextBoxControl : UserControl
    {
        private bool initialized = false;

        public NameTextBoxControl()
        {
            InitializeComponent();
            this.GotFocus += NameTextBoxControl_GotFocus;
            this.KeyDown += NameTextBoxControl_KeyDown;
        }

        private void NameTextBoxControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (DataContext is AutoGenerateNameViewModel vm)
            {
                // Any key press marks the name as typed by the user, so later automatic naming can
                // tell it apart from a generated value.
                vm.IsValueSetByUser = true;
            }
        }

        private void NameTextBoxControl_GotFocus(object sender, RoutedEventArgs e)
        {
            if (!initialized)
            {
                initialized = true;
                // The first focus is deferred to Input priority so the inner text box gets
                // keyboard focus once loading has finished.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)(() => {
                    txt.Focus();
                    Keyboard.Focus(txt);
                }));
            }
            else
            {
                txt.Focus();
            }
        }
    }
}
