namespace ServerManagerLibrary
{
    /// <summary>A folder whose entries a list shows; told when the entry picked in the list changes.</summary>
    public interface IFileSystemListItemViewModels
    {
        void OnSelectedListItemChanged();
    }
}
