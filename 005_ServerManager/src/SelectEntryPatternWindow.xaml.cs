/*
 * Dialog for defining an entry pattern for one file and testing it against that file's host. The
 * window binds a SelectEntryPatternWindowViewModel, which owns the EntryPatternModel that the
 * caller reads back through Model. Each click on the tail checkbox saves its state to user
 * settings. Testing validates the pattern, finds or creates the host model for the file's server,
 * runs MainViewModel.Instance.Test and posts each progress message to the verbose log.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using XPlatformShared;
using ServerManagerLibrary;
using ServerManager.Properties;

namespace ServerManager
{
	public partial class SelectEntryPatternWindow : WindowBase
	{
        public SelectEntryPatternWindowViewModel VM { get; private set; }
        public EntryPatternModel Model
        {
            get { return VM.Model; }
        }

        public SelectEntryPatternWindow(FileInfo fi)
        {
            InitializeComponent();

            VM = new SelectEntryPatternWindowViewModel(fi);
            DataContext = VM;
            // The initial tail state comes from saved settings, and OnTailChecked writes it back.
            VM.IsTailEnabled = Settings.Default.Tail;

            chkTail.Click += OnTailChecked;
        }

        void OK(object sender, RoutedEventArgs e)
		{
            try
            {
                DialogResult = true;
            }
            catch (System.Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

		void Cancel(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
        }

        void OnTailChecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // A failure to save settings is only logged, not shown to the user.
                Settings.Default.Tail = chkTail.IsChecked.Value;
                Settings.Default.Save();
            }
            catch (System.Exception ex)
            {
                MainViewModel.Instance.Log(ex);
            }
        }
    }

    public class SelectEntryPatternWindowViewModel : BaseViewModel
    {
        public EntryPatternModel Model;
        readonly FileInfo fi;

        public System.Windows.Input.ICommand TestCommand
        {
            get
            {
                // Each get returns a new AsyncCommand wrapping Test; the constructor reads it once
                // to pass it to EntryPatternViewModel.
                return new AsyncCommand(Test);
            }
        }

        public EntryPatternViewModel VM { get; private set; }
        public BaseVerboseViewModel VerboseVM { get; set; }
        public bool IsTailEnabled { get; set; }

        public SelectEntryPatternWindowViewModel(FileInfo fi)
        {
            this.fi = fi;

            Model = new EntryPatternModel();
            VM = new EntryPatternViewModel(Model, TestCommand);
            VerboseVM = new BaseVerboseViewModel();
        }

        public string ImageLargeStyle
        {
            get
            {
                return "LargeLogImageStyle";
            }
        }

        public string WindowHelp
        {
            get
            {
                return ServerManagerLibrary.Resources.ENTRY_PATTERN_HELP;
            }
        }

        public string Filename
        {
            get
            {
                return fi.FullName;
            }
        }

        async Task Test()
        {
            // Ignores repeated invocations while a test is running; the flag is cleared in finally
            // even when validation or the test throws.
            if (IsWaitingForResult)
                return;

            IsWaitingForResult = true;
            try
            {
                if (!VM.Validate())
                    throw new System.Exception(ServerManagerLibrary.Resources.VALIDATION_ERRORS);

                VerboseVM.Clear(this);
                // share.Server, derived by Share from the full path, is the key used to look up
                // the host model.
                Share share = new Share(fi.FullName);

                HostModel hostModel = MainViewModel.Instance.HostVMs.GetObjectModel(share.Server);
                // When no host model exists for that server, a new one is created and replaced by
                // what CreateModel returns.
                if (hostModel == null)
                {
                    hostModel = new HostModel(share.Server);
                    hostModel = await MainViewModel.Instance.CreateModel<HostModel>(hostModel);
                }

                await MainViewModel.Instance.Test(hostModel, fi.FullName, false, Model, OnProgress);
            }
            finally
            {
                IsWaitingForResult = false;
            }
        }

        void OnProgress(int commandId, Level level, string message, int progress)
        {
            // Each message is posted to MainViewModel's context rather than added directly, so
            // VerboseVM is changed on that context's thread.
            MainViewModel.Instance.Context.Post(x => VerboseVM.Add(new ServerLogEntryViewModel(level, message)), null);
        }
    }
}
