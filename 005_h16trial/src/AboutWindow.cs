using System.Windows;
using System.Windows.Controls;
using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>Help, About: the product's name and version.</summary>
    public class AboutWindow : Window
    {
        public AboutWindow()
        {
            Title = AboutViewModel.AssemblyTitle;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = AboutViewModel.ProductName, FontWeight = FontWeights.Bold });
            panel.Children.Add(new TextBlock { Text = AboutViewModel.Version });
            var ok = new Button { Content = "OK", IsDefault = true, IsCancel = true, MinWidth = 75, Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            ok.Click += (s, e) => Close();
            panel.Children.Add(ok);
            Content = panel;
        }
    }
}
