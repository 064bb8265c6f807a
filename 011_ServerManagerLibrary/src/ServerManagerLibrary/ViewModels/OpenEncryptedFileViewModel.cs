using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Opens a password-protected file (.cbx, .cbx2, .zip): the file, the password, the folder the
    /// decrypted file goes to, and, once done, that file's name.
    /// </summary>
    public class OpenEncryptedFileViewModel : BaseViewModel
    {
        public OpenEncryptedFileViewModel(FileInfo fi)
        {
            FileName = fi.FullName;
            DirectoryName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(fi.Name));
        }

        public string FileName { get; set; }

        public string DirectoryName { get; set; }

        public string Pswd { get; set; }

        public string OutputFileName { get; set; }

        /// <summary>The file must exist and a password be given.</summary>
        public bool Validate()
        {
            if (!File.Exists(FileName))
                throw new FileNotFoundException(null, FileName);
            if (string.IsNullOrEmpty(Pswd))
                throw new System.ArgumentException(Resources.VALIDATION_ERRORS);
            Directory.CreateDirectory(DirectoryName);
            return true;
        }
    }
}
