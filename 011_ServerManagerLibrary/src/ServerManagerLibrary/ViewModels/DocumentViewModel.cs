namespace ServerManagerLibrary
{
    /// <summary>
    /// A document of the console's dock site. The shell opens one per explorer object it is asked to
    /// show (MainViewModel.ViewDoc); the property documents of each kind derive from it.
    /// </summary>
    public class DocumentViewModel : BaseViewModel
    {
        public DocumentViewModel(TreeNodeViewModel node)
        {
            Node = node;
        }

        /// <summary>The explorer node the document shows.</summary>
        public TreeNodeViewModel Node { get; }

        public override string ToString() => Node?.Name;
    }
}
