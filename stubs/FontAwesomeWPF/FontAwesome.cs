// Stand-in for FontAwesome.WPF's FontAwesome control, which no registry here serves: the icons the console
// names (HeaderFilterComboBox's ChevronDown), drawn as the nearest Unicode character instead of the icon font.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF
{
    public enum FontAwesomeIcon
    {
        None,
        ChevronDown
    }

    public class FontAwesome : TextBlock
    {
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(FontAwesomeIcon), typeof(FontAwesome),
            new PropertyMetadata(FontAwesomeIcon.None, (d, e) => ((FontAwesome)d).Text = Glyph((FontAwesomeIcon)e.NewValue)));

        public FontAwesomeIcon Icon
        {
            get => (FontAwesomeIcon)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        private static string Glyph(FontAwesomeIcon icon) => icon == FontAwesomeIcon.ChevronDown ? "\u2304" : "";
    }
}
