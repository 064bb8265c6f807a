using System.Windows;
using System.Windows.Controls;

namespace ServerManager
{
    /// <summary>The busy indicator shown over a view while it waits, e.g. while signing in.</summary>
    public class SpinnerControl : UserControl
    {
        public SpinnerControl()
        {
            Content = new ProgressBar { IsIndeterminate = true, Width = 120, Height = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }
    }
}
