namespace ServerManagerLibrary
{
    /// <summary>The choices of the save-as dialog: where, under which name, and what then.</summary>
    public class SaveAsOptionsViewModel : BaseViewModel
    {
        public string Path { get; set; }

        /// <summary>The file name the service is asked for: the chosen path's name.</summary>
        public string Name => System.IO.Path.GetFileName(Path);

        public SaveOptions SaveOptions { get; set; }

        /// <summary>Open the file once it is written.</summary>
        public bool Open { get; set; }
    }
}
