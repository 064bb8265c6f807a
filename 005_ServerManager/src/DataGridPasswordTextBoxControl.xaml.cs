/*
 * Provides a password cell editor with two text boxes, one masked and one plain, and a toggle
 * button that switches between them. The toggle's checked state decides which box is visible and
 * which one gets focus, both when the control itself is focused and when the toggle is clicked.
 * Pressing Enter in the masked box raises OnEnterPressed so the host can commit the edit.
 * TextValue is exposed as a dependency property so it can take part in WPF binding.
 */
using ServerManagerLibrary;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ServerManager
{
    public partial class DataGridPasswordTextBoxControl : UserControl
    {
        public event EventHandler OnEnterPressed;

        public DataGridPasswordTextBoxControl() {
            InitializeComponent();
            this.GotFocus += this.DataGridPasswordTextBoxControl_GotFocus;
        }

        private void DataGridPasswordTextBoxControl_GotFocus(object sender, RoutedEventArgs e) {
            // A null IsChecked, which only a three-state toggle can have, leaves focus on the
            // control itself.
            if (this.toggleButton.IsChecked.HasValue) {
                if (this.toggleButton.IsChecked.Value) {
                    this.txtShowPswd.Focus();
                }
                else {
                    this.txtMaskPswd.Focus();
                }
            }
        }

        public string TextValue {
            get { return (string)GetValue(TextValueProperty); }
            set { SetValue(TextValueProperty, value); }
        }
        /// <summary>
        /// No metadata is given, so TextValue defaults to null and has no change callback.
        /// </summary>
        public static readonly DependencyProperty TextValueProperty = DependencyProperty.Register("TextValue", typeof(string), typeof(DataGridPasswordTextBoxControl));

        private void ToggleButton_Click(object sender, RoutedEventArgs e) {
            if (this.toggleButton.IsChecked.HasValue) {
                // Checked shows the plain box and unchecked shows the masked one, so exactly one
                // box is visible after any click.
                if (this.toggleButton.IsChecked.Value) {
                    this.txtShowPswd.Visibility = Visibility.Visible;
                    this.txtShowPswd.Focus();
                    this.txtMaskPswd.Visibility = Visibility.Collapsed;
                } 
                else {
                    this.txtMaskPswd.Visibility = Visibility.Visible;
                    this.txtMaskPswd.Focus();
                    this.txtShowPswd.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void TxtMaskPswd_KeyDown(object sender, KeyEventArgs e) {
            try {
                // With no subscribers, Enter is left unhandled and keeps its normal routing.
                if (e.Key == Key.Enter && this.OnEnterPressed != null) {
                    // The sender passed on is the masked text box, not this control.
                    this.OnEnterPressed(sender, e);
                    e.Handled = true;
                }
            } 
            catch (Exception ex) {
                // Exceptions thrown by subscribers are shown to the user instead of escaping the
                // key handler.
                Commands.DisplayException(ex);
            }
        }
    }
}
