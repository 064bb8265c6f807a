using System.Windows.Controls;
using System.Windows.Data;

namespace ServerManager
{
    /// <summary>The title line of a document: the name of what the document shows (its view model's text).</summary>
    public class DocumentHeaderControl : TextBlock
    {
        public DocumentHeaderControl()
        {
            FontWeight = System.Windows.FontWeights.SemiBold;
            Margin = new System.Windows.Thickness(4);
            SetBinding(TextProperty, new Binding());
        }
    }
}
