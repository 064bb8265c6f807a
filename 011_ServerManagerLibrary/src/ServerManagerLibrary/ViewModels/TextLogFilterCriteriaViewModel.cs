namespace ServerManagerLibrary
{
    /// <summary>The criteria of a text log filter being edited.</summary>
    public class TextLogFilterCriteriaViewModel : BaseViewModel
    {
        public TextLogFilterCriteriaViewModel(TextLogFilterCriteriaModel model)
        {
            Model = model;
        }

        public TextLogFilterCriteriaModel Model { get; }
    }
}
