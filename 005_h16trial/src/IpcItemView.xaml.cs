using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.CodeDom;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ServerManager
{
    public partial class IpcItemView : BaseUserControl, INotifyPropertyChanged
    {
        private IpcServerViewModel VM => DataContext as IpcServerViewModel;

        private IpcServersDat Dat => MainWindow.Instance.IpcServerDat;

        public Action LoginAction { get; set; }

        public IpcItemView() : base()
        {
            InitializeComponent();
            Loaded += LoginControl_Loaded;
            txtPswd.OnEnterPressed += this.TxtPswd_OnEnterPressed;
        }

        private void LoginControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Loaded fires again each time the control re-enters the visual tree, so
                // unsubscribing here makes this setup run only once.
                Loaded -= LoginControl_Loaded;
                IpcServerViewModel model = DataContext as IpcServerViewModel;

                if (model != null)
                {
                    model.InitializationComplete();
                    model.DisplaySpinner = false;
                    // Change notification is raised explicitly so bindings on DisplaySpinner
                    // refresh.
                    model.NotifyPropertyChanged(nameof(model.DisplaySpinner));

                    // Focus goes to the first empty field, user before password; when both are
                    // filled, focus is left unchanged.
                    if (string.IsNullOrEmpty(model.User))
                    {
                        txtUser.Focus();
                    }
                    else if (string.IsNullOrEmpty(model.Pswd))
                    {
                        txtPswd.Focus();
                    }
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void OnPreviewPortTextInput(object sender, TextCompositionEventArgs e)
        {
            try
            {
                // Marking the input handled drops characters that RegExUtil rejects before they
                // reach the port box.
                e.Handled = !RegExUtil.IsTextAllowed(e.Text);
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void TxtPswd_OnEnterPressed(object sender, EventArgs e)
        {
            // Enter in the password field does nothing until a LoginAction is assigned.
            LoginAction?.Invoke();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private void Theme_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                IpcServerViewModel vm = DataContext as IpcServerViewModel;

                if (vm != null)
                {
                    // The theme applied is the one on vm.Model, not the combo box's selected item.
                    App.ApplyTheme(vm.Model.Theme);
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
    }
}
