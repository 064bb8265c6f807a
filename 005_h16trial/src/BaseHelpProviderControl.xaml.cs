using System.Windows;
using System.Windows.Controls;

namespace ServerManager
{
    public class BaseHelpProviderControl : System.Windows.Controls.UserControl
    {
        public string HelpTopic
        {
            get { return (string)GetValue(HelpTopicProperty); }
            set { SetValue(HelpTopicProperty, value); }
        }

        /// <summary>
        /// Defaults to "Introduction" when a control does not set its own topic.
        /// </summary>
        public static readonly DependencyProperty HelpTopicProperty =
            DependencyProperty.Register("HelpTopic", typeof(string), typeof(BaseHelpProviderControl), new PropertyMetadata("Introduction"));

        /// <summary>
        /// Meant as a shared click handler for help buttons in derived controls.
        /// </summary>
        protected void Button_Click(object sender, RoutedEventArgs e)
        {
            HelpProvider.ShowHelpTopic(HelpTopic);
        }
    }
}
