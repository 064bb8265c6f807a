namespace ServerManagerLibrary
{
    /// <summary>A key value's properties: one list of its settings.</summary>
    public class KeyValuePropertiesDocViewModel : PropertiesDocViewModel<KeyValueModel>
    {
        public KeyValuePropertiesDocViewModel(KeyValueTreeViewModel node) : base(node) { }
    }
}
