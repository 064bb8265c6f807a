/*
 * Modal dialog that decrypts or unpacks a chosen file into a directory using the entered password.
 * OK validates the view model, then picks a routine by the file's extension: .cbx uses the legacy
 * decryption, .cbx2 the current decryption and .zip ZipUtil.Decompress. Each routine's return
 * value is stored as the view model's OutputFileName. Any other extension raises an exception,
 * which, like any failure inside these routines, is shown to the user and leaves the dialog open.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManager
{
    public partial class OpenEncryptedFileWindow : Window
    {

        #region Properties

        public OpenEncryptedFileViewModel VM;

        #endregion

        #region Constructor

        public OpenEncryptedFileWindow(FileInfo fi)
        {
            InitializeComponent();
            
            VM = new OpenEncryptedFileViewModel(fi);
            this.DataContext = VM;
        }

        #endregion

        #region Methods

        private void OK(object sender, RoutedEventArgs e)
        {
            try
            {
                if (VM.Validate())
                {
                    FileInfo fi = new FileInfo(VM.FileName);
                    // The final argument true makes the comparison case-insensitive, so ".CBX"
                    // also matches; ".cbx2" is a different extension and falls to the next branch.
                    if (string.Compare(fi.Extension, ".cbx", true) == 0)
                    {
                        VM.OutputFileName = CryptographyHelper.LegacyDecrypt(VM.FileName, VM.DirectoryName, VM.Pswd);
                    }
                    else if (string.Compare(fi.Extension, ".cbx2", true) == 0)
                    {
                        VM.OutputFileName = CryptographyHelper.Decrypt(VM.FileName, VM.DirectoryName, VM.Pswd);
                    }
                    else if (string.Compare(fi.Extension, ".zip", true) == 0)
                    {
                        VM.OutputFileName = ZipUtil.Decompress(VM.FileName, VM.DirectoryName, VM.Pswd);
                    }
                    else
                    {
                        throw new Exception(Properties.Resources.SELECT_FILENAME_FORMAT_NOT_SUPPORTED + "  " + Properties.Resources.EXTENTION + ": " + fi.Extension);
                    }
                    // Reached only after a branch has set OutputFileName. A false Validate skips
                    // this, so the dialog stays open.
                    DialogResult = true;
                }
            }
            catch(Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        
        #endregion

    }
}
