using System.Windows.Controls;

namespace ServerManager
{
    /// <summary>
    /// Common base for document views; it adds nothing to UserControl.
    /// </summary>
    public abstract class BaseDocumentView : UserControl
    {
        public BaseDocumentView()
        {
        }
    }
}
