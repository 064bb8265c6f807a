/*
 * A WPF balloon control that sizes itself to fit its tooltip text, and forwards clicks and close
 * requests to the view model and the application. When loaded, it measures the view model's
 * ToolTipText in the txtToolTip font, caps the width at three quarters of the primary screen
 * width, and measures again wrapped at that width. It then writes the resulting Width and Height
 * back to the view model. A mouse press asks the view model to open, and the close handler asks
 * the application to close the balloon.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ServerManagerLibrary;

namespace ServerManagerTrayIcon
{
    public partial class CBNotifyIcon : UserControl
    {
        private NotifyIconViewModel VM
        {
            get { return DataContext as NotifyIconViewModel; }
        }

        public CBNotifyIcon()
        {
            this.InitializeComponent();
            this.MouseDown += new MouseButtonEventHandler(CBNotifyIcon_MouseDown);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var viewModel = VM;
                if (viewModel != null)
                {
                    // The first pass has no width limit, so it gives the text's natural
                    // single-line width.
                    var stringSize = MeasureString(viewModel.ToolTipText, txtToolTip, null);
                    var strWidth = Math.Min(SystemParameters.PrimaryScreenWidth * 0.75, stringSize.Width);

                    // The second pass wraps at strWidth, so Height counts every wrapped line. For
                    // example, text 2000 wide on a 1920 screen wraps at 1440.
                    stringSize = MeasureString(viewModel.ToolTipText, txtToolTip, strWidth);
                
                    // The width adds 16 of padding and never drops below 364. A strWidth of 200
                    // gives 364, and 500 gives 516.
                    viewModel.Width = Math.Max(16 + strWidth, 364);
                    // The height is a fixed 69 plus the text height plus 16 of padding.
                    viewModel.Height = 69 + stringSize.Height + 16;
                }
            }
            catch (Exception ex)
            {
                XPlatformShared.Logger.Instance.Log(ex);
            }
        }

        /// <summary>
        /// A null value gives an empty size. Otherwise the text is measured with the TextBlock's
        /// typeface and size at one pixel per device-independent unit, and wrapped only when
        /// maxWidth is given.
        /// </summary>
        Size MeasureString(string value, TextBlock textBlock, double? maxWidth = null)
        {
            if (value == null)
            {
                return new Size();
            }

            FormattedText formattedText = new FormattedText(
                value,
                CultureInfo.CurrentCulture,
                System.Windows.FlowDirection.LeftToRight,
                new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch),
                textBlock.FontSize,
                Brushes.White,
                new NumberSubstitution(),
                1d);

            if (maxWidth != null)
            {
                formattedText.MaxTextWidth = (double)maxWidth;
            }

            return new Size(formattedText.Width, formattedText.Height);
        }

        private void CBNotifyIcon_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Exceptions from Open are swallowed, so a failed open never escapes the mouse
                // handler.
                this.VM?.Open(this);
            }
            catch (Exception)
            {
            }
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            App.Instance.CloseBalloon();
        }
    }
}
