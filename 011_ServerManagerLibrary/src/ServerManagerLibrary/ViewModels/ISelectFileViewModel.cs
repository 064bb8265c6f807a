namespace ServerManagerLibrary
{
    /// <summary>Picks a file or folder on a host (the select-file window).</summary>
    public interface ISelectFileViewModel
    {
        /// <summary>The host whose files are shown.</summary>
        HostModel HostModel { get; }

        /// <summary>The folder shown.</summary>
        string CurrentPath { get; }

        void InitializationComplete();

        /// <summary>Takes the chosen entry as the file name; throws when none is chosen.</summary>
        void UpdateFileName();

        /// <summary>Shows a folder just made in the current one.</summary>
        void OnDirectoryCreated(FileSystemItemModel model);
    }
}
