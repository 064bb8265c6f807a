using System;

namespace ServerManagerLibrary
{
    /// <summary>A file the service made for a save-as request, or the error it met.</summary>
    [Serializable]
    public class SaveAsModel
    {
        public string FileName { get; set; }

        public byte[] Contents { get; set; }

        public string Error { get; set; }
    }
}
