namespace ServerManagerLibrary
{
    /// <summary>A view model that takes the item chosen from a list of available ones (ComboBoxSelectFromListControl).</summary>
    public interface ISelectedAvailableItem
    {
        BaseViewModel SelectedAvailableItem { get; set; }
    }
}
