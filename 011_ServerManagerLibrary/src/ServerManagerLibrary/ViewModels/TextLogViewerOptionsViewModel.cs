namespace ServerManagerLibrary
{
    /// <summary>The viewer options of a text log.</summary>
    public class TextLogViewerOptionsViewModel : LogViewerOptionsViewModel
    {
        public TextLogViewerOptionsViewModel() : base(LogTypes.TextLog) { }
    }
}
