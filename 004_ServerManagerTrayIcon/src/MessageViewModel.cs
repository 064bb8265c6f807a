/*
 * Exposes one notification message for binding by combining a DesktopActionModel's display
 * settings with a GlobalStatus's title and text. The level comes from the model when it sets one,
 * and otherwise from the status state. The image, style key and title all derive from that level.
 * Colours and font fall back to defaults when the model leaves them empty. The font string is
 * parsed once in the constructor and then served as a WPF family, size, weight and style.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

using ServerManagerLibrary;
using XPlatformShared;
using SysFont = System.Drawing.Font;

namespace ServerManagerTrayIcon
{
    public class MessageViewModel : BaseViewModel
    {
        private DesktopActionModel model;
        private GlobalStatus status;
        SysFont font;

        public MessageViewModel(DesktopActionModel model, GlobalStatus status)
        {
            this.model = model;
            this.status = status;
            // An empty font falls back to Courier New 14pt. Parsing uses the fixed en-US culture
            // (1033), so the size and separator read the same on every machine.
            var strFont = !string.IsNullOrEmpty(model.Font) ? model.Font : "Courier New, 14pt";
            var converter = TypeDescriptor.GetConverter(typeof(SysFont));
            this.font = (SysFont)converter.ConvertFromString(null, new CultureInfo(1033), strFont);
        }

        public uint IpcServerModelId { get; set; }

        public Level Level
        {
            get
            {
                // If SetLevel is false, the model's Level is ignored and the status state is
                // mapped to a level.
                return model.SetLevel ? model.Level : status.State.ToLevel();
            }
        }

        public Uri ImageSource
        {
            get
            {
                // Debug and Trace share one image, and any level not listed falls back to the info
                // image.
                switch (Level)
                {
                    case Level.Debug:
                    case Level.Trace:
                        return new Uri("/Images/level_debug_large.png", UriKind.Relative);
                    case Level.Info:
                        return new Uri("/Images/level_info_large.png", UriKind.Relative);
                    case Level.Notice:
                        return new Uri("/Images/level_notice_large.png", UriKind.Relative);
                    case Level.Critical:
                        return new Uri("/Images/level_critical_large.png", UriKind.Relative);
                    case Level.Error:
                        return new Uri("/Images/level_error_large.png", UriKind.Relative);
                    default:
                        return new Uri("/Images/level_info_large.png", UriKind.Relative);
                }
            }
        }

        public string ImageStyle
        {
            get
            {
                // Returns a style resource key name rather than a style. Unlisted levels fall back
                // to the info style.
                switch (Level)
                {
                    case Level.Debug:
                    case Level.Trace:
                        return "TrayIconDebugStyle";
                    case Level.Info:
                        return "TrayIconInfoStyle";
                    case Level.Notice:
                        return "TrayIconNoticeStyle";
                    case Level.Critical:
                        return "TrayIconCriticalStyle";
                    case Level.Error:
                        return "TrayIconErrorStyle";
                    default:
                        return "TrayIconInfoStyle";
                }
            }
        }

        public string Title
        {
            get
            {
                // The title is the level's localized name, while SubTitle and Message come from
                // the status.
                return Level.ToLocalizedString();
            }
        }

        public string SubTitle
        {
            get
            {
                return status.Title;
            }
        }

        public string Message
        {
            get
            {
                return status.Message;
            }
            set
            {

            }
        }

        public Brush ForegroundColor
        {
            get
            {
                // The default is semi-transparent white (alpha 0x80). Each read parses the string
                // and returns a new brush.
                var color = !string.IsNullOrEmpty(model.ForegroundColor) ? model.ForegroundColor : "#80FFFFFF";
                return (SolidColorBrush)(new BrushConverter().ConvertFrom(color));
            }
        }

        public Brush BackgroundColor
        {
            get
            {
                // The default background is opaque dark grey.
                var color = !string.IsNullOrEmpty(model.BackgroundColor) ? model.BackgroundColor : "#424242";
                return (SolidColorBrush)(new BrushConverter().ConvertFrom(color));
            }
        }

        public FontFamily FontFamily
        {
            get
            {
                return new FontFamily(this.font.Name);
            }
        }

        public float FontSize
        {
            get
            {
                // The parsed size number is passed through unchanged, so 14pt becomes a WPF
                // FontSize of 14.
                return this.font.Size;
            }
        }

        public FontWeight FontWeight
        {
            get
            {
                return this.font.Bold ? FontWeights.Bold : FontWeights.Normal;
            }
        }

        public FontStyle FontStyle
        {
            get
            {
                return this.font.Italic ? FontStyles.Italic : FontStyles.Normal;
            }
        }
    }
}
