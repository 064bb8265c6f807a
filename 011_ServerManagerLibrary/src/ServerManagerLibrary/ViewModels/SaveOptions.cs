namespace ServerManagerLibrary
{
    /// <summary>What happens to a file that is already at the save-as path.</summary>
    public enum SaveOptions : byte
    {
        Overwrite,
        Backup,
        InsertPre,
        /// <summary>The new content is added at the end of the file.</summary>
        Append,

        /// <summary>A file action's "write a new file, with its header".</summary>
        Create = Overwrite,
        WriteHeader = Overwrite,
        /// <summary>A file action's "keep the previous file as a backup and write a new one".</summary>
        BackupAndCreate = Backup,
        DoNotAppend = Backup,
        /// <summary>A file action's "add to the file as it is".</summary>
        None = Append,
    }
}
