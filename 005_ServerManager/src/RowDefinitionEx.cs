using System.Windows;
using System.Windows.Controls;

namespace ServerManager
{
    /// <summary>A grid row that can be hidden: while IsVisible is off its height is zero, and it gets its height back after.</summary>
    public class RowDefinitionEx : RowDefinition
    {
        public static readonly DependencyProperty IsVisibleProperty = DependencyProperty.Register(nameof(IsVisible), typeof(bool), typeof(RowDefinitionEx),
            new PropertyMetadata(true, (d, e) => ((RowDefinitionEx)d).OnIsVisibleChanged((bool)e.NewValue)));

        private GridLength visibleHeight = new GridLength(1, GridUnitType.Star);

        public new bool IsVisible
        {
            get => (bool)GetValue(IsVisibleProperty);
            set => SetValue(IsVisibleProperty, value);
        }

        private void OnIsVisibleChanged(bool visible)
        {
            if (visible)
            {
                Height = visibleHeight;
            }
            else
            {
                visibleHeight = Height;
                Height = new GridLength(0);
            }
        }
    }
}
