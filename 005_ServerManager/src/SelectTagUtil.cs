using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Offers the replacement tags an action's texts may hold (the service replaces {HOST}, {TEMPLATE}, ... when the
    /// action runs) in a menu below the text box; the tag picked is inserted at the caret.
    /// </summary>
    public static class SelectTagUtil
    {
        private static readonly string[] COMMON_TAGS = { "{NAME}", "{DESCRIPTION}", "{STATE}", "{LEVEL}", "{TITLE}", "{MESSAGE}", "{SHORT_MESSAGE}", "{TEXT_MESSAGE}", "{TIME}", "{USER}" };
        private static readonly string[] TEMPLATE_TAGS = { "{HOST}", "{TEMPLATE}", "{PATH}", "{KEY}", "{THRESHOLD}", "{META_DATA}", "{LOG}", "{FILTER}" };
        private static readonly string[] REPORT_TAGS = { "{DATE_RANGE}", "{DATA_TABLES}", "{DATA_ROWS}", "{NUMBER_OF_HOSTS}" };

        public static void Set(FrameworkElement owner, TextBox textBox, ActionObjectTypes? type = null)
        {
            var tags = COMMON_TAGS.AsEnumerable();
            if (type != ActionObjectTypes.Report)
                tags = tags.Concat(TEMPLATE_TAGS);
            if (type != ActionObjectTypes.Template)
                tags = tags.Concat(REPORT_TAGS);
            var menu = new ContextMenu { PlacementTarget = textBox, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            foreach (var tag in tags)
            {
                var item = new MenuItem { Header = tag };
                item.Click += (s, e) =>
                {
                    int caret = textBox.CaretIndex;
                    textBox.Text = (textBox.Text ?? string.Empty).Insert(caret, tag);
                    textBox.CaretIndex = caret + tag.Length;
                    textBox.Focus();
                };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }
    }
}
