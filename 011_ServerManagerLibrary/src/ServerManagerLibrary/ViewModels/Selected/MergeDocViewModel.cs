namespace ServerManagerLibrary
{
    /// <summary>
    /// Merging the logs under an explorer node (MergeDocView): the filter the merged view applies, picked by the log kind
    /// (LogTypeFilterTemplateSelector shows its control); OK closes the document and shows the node's logs (a log node's
    /// table document with these options).
    /// </summary>
    public class MergeDocViewModel : DocumentViewModel
    {
        public MergeDocViewModel(TreeNodeViewModel node, LogViewerOptionsViewModel optionsVM) : base(node)
        {
            OptionsVM = optionsVM;
        }

        public LogViewerOptionsViewModel OptionsVM { get; }

        public void OK(object sender)
        {
            MainViewModel.Instance.CloseDocumentView(this);
            if (Node is LogRepositoryLogViewModel log)
                log.ViewDetail(OptionsVM);
            else
                Node.ViewDetail();
        }

        public override string ToString() => Node?.Name;
    }
}
