/*
 * A WPF control that serves either as a message balloon or as a tray popup, chosen by a
 * constructor flag. In balloon mode the load handler copies the current message's font onto txt
 * and measures the message twice: unwrapped, then wrapped at three quarters of the screen width.
 * It writes the size to the view model with wider padding than the plain balloon. In both modes
 * Width and Height are then clamped to half the primary screen. Closing goes to CloseTrayPopup or
 * CloseBalloon depending on the same flag.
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
    public partial class CBNotifyIconEx : UserControl
    {
        /// <summary>
        /// Set only in the constructor. It decides whether the load handler measures text and which
        /// close call OnClose makes.
        /// </summary>
        private bool isTrayPopup;

        private NotifyIconViewModel VM
        {
            get { return DataContext as NotifyIconViewModel; }
        }

        public CBNotifyIconEx(bool isTrayPopup=false)
        {
            this.isTrayPopup = isTrayPopup;
            this.InitializeComponent();

            // Sizing is hooked up here, so it runs once the control is loaded and its DataContext
            // is available.
            this.Loaded += new RoutedEventHandler(UserControl_Loaded);
            this.MouseDown += new MouseButtonEventHandler(CBNotifyIcon_MouseDown);

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var viewModel = VM;
                if (viewModel != null)
                {
                    var screenWidth = SystemParameters.PrimaryScreenWidth;
                    var screenHeight = SystemParameters.PrimaryScreenHeight;

                    // A tray popup keeps whatever size the view model already holds and is only
                    // clamped below.
                    if (isTrayPopup == false)
                    {
                        string str = viewModel.CurrentVM?.Message ?? string.Empty;

                        // The font is copied before measuring, because MeasureString reads the
                        // typeface and size from txt.
                        txt.FontFamily = viewModel.CurrentVM.FontFamily;
                        txt.FontSize = viewModel.CurrentVM.FontSize;
                        txt.FontStyle = viewModel.CurrentVM.FontStyle;
                        txt.FontWeight = viewModel.CurrentVM.FontWeight;

                        Size stringSize = MeasureString(str, txt, null);
                        // Same two-pass approach as the plain balloon: find the natural width, cap
                        // it at 75% of the screen, then wrap at that width to get the height.
                        var strWidth = Math.Min(screenWidth * 0.75, stringSize.Width);

                        stringSize = MeasureString(str, txt, strWidth);
                        // The width gets 64 of padding with a minimum of 400. A strWidth of 300
                        // gives 400, and 600 gives 664. The height adds 69 plus 100.
                        viewModel.Width = Math.Max(64 + strWidth, 400);
                        viewModel.Height = 69 + stringSize.Height + 100;
                    }

                    // On a 1920-wide screen the width is capped at 960. On a screen narrower than
                    // 800 this cap can go below the 400 minimum set above.
                    if (viewModel.Width > screenWidth / 2)
                    {
                        viewModel.Width = screenWidth / 2;
                    }

                    if (viewModel.Height > screenHeight / 2)
                    {
                        viewModel.Height = screenHeight / 2;
                    }
                }
            }
            catch (Exception ex)
            {
                XPlatformShared.Logger.Instance.Log(ex);
            }
        }

        /// <summary>
        /// Same measuring as the plain balloon, but it reads the font from a TextBox.
        /// </summary>
        Size MeasureString(string value, TextBox textBlock, double? maxWidth = null)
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
                // Exceptions from Open are swallowed, so a click never raises out of the handler.
                this.VM?.Open(this);
            }
            catch (Exception)
            {
            }
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (isTrayPopup)
            {
                App.Instance.CloseTrayPopup();
            }
            else
            {
                App.Instance.CloseBalloon();
            }
        }
    }
}
