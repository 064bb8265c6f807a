namespace ServerManagerLibrary
{
    /// <summary>A text of a list of texts (ListComboBoxControl).</summary>
    public class StringListItemViewModel : BaseViewModel
    {
        public StringListItemViewModel(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString() => Value;
    }
}
