using ServerManagerLibrary;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ServerManager
{
    public partial class PasswordTextBoxControl : UserControl
    {
        public static readonly DependencyProperty LabelContentProperty =
                DependencyProperty.Register("LabelContent", typeof(string), typeof(PasswordTextBoxControl));

        /// <summary>
        /// Registered as a dependency property so callers can bind the password text.
        /// </summary>
        public static readonly DependencyProperty TextValueProperty =
                DependencyProperty.Register("TextValue", typeof(string), typeof(PasswordTextBoxControl));

        /// <summary>
        /// Raised only from the masked box; the shown-text box has no Enter handler.
        /// </summary>
        public event EventHandler OnEnterPressed;

        public PasswordTextBoxControl()
        {
            InitializeComponent();

            GotFocus += PasswordTextBoxControl_GotFocus;
        }

        /// <summary>
        /// Sends focus that lands on the control itself on to whichever box is visible.
        /// </summary>
        private void PasswordTextBoxControl_GotFocus(object sender, RoutedEventArgs e)
        {
            // IsChecked is bool?; null is only possible for a three-state toggle and leaves focus
            // unchanged.
            if (toggleButton.IsChecked != null)
            {
                if ((bool)toggleButton.IsChecked)
                    txtShowPswd.Focus();
                else
                    txtMaskPswd.Focus();
            }
        }

        public string LabelContent
        {
            get => (string)GetValue(LabelContentProperty);
            set => SetValue(LabelContentProperty, value);
        }

        public string TextValue
        {
            get { return (string)GetValue(TextValueProperty); }
            set { SetValue(TextValueProperty, value); }
        }

        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            if (toggleButton.IsChecked != null)
            {
                if ((bool)toggleButton.IsChecked)
                {
                    txtShowPswd.Visibility = Visibility.Visible;
                    txtShowPswd.Focus();
                    txtMaskPswd.Visibility = Visibility.Collapsed;
                }
                else
                {
                    txtMaskPswd.Visibility = Visibility.Visible;
                    txtMaskPswd.Focus();
                    txtShowPswd.Visibility = Visibility.Collapsed;
                }
            }
        }

        // A PasswordBox cannot be bound, so what is typed in it is copied to TextValue.
        private void TxtMaskPswd_PasswordChanged(object sender, RoutedEventArgs e)
        {
            TextValue = txtMaskPswd.Password;
        }

        private void TxtMaskPswd_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Enter)
                {
                    // Enter is marked handled only when a subscriber exists, so with none it keeps
                    // routing.
                    if (OnEnterPressed != null)
                    {
                        OnEnterPressed(sender, e);
                        e.Handled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
    }
}
