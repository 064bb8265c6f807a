using System;
using System.Threading;
using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The SSH monitor template's tab (ConsoleControl shows it): its test plays the template's script
    /// (SshMonitorModel.Commands) in a shell on a host through the service, and shows the shell's output.
    /// </summary>
    public class SshMonitorTabViewModel : BaseViewModel, IHelpTopic
    {
        private CancellationTokenSource cts;

        public SshMonitorTabViewModel(TemplateModel template)
        {
            Template = template;
        }

        public TemplateModel Template { get; }

        public SshMonitorModel TypeModel => (SshMonitorModel)Template.TypeModel;

        /// <summary>Plays the template's script on the host until cancelled (the console sets it once loaded).</summary>
        public Func<HostModel, TemplateModel, CancellationTokenSource, Task> TestScript { get; set; }

        /// <summary>The hosts the script can be tested on.</summary>
        public HostModel[] Hosts => MainViewModel.Instance.HostVMs.Models;

        /// <summary>The host the Test command plays the script on.</summary>
        public HostModel Host { get; set; }

        public System.Windows.Input.ICommand TestCommand => new AsyncCommand(() => Test(Host));

        /// <summary>Plays the template's script on the host; a test that runs is cancelled first.</summary>
        public async Task Test(HostModel host)
        {
            CancelTest();
            cts = new CancellationTokenSource();
            IsWaitingForResult = true;
            try
            {
                await TestScript(host, Template, cts);
            }
            finally
            {
                IsWaitingForResult = false;
            }
        }

        /// <summary>Stops the running test after its current step.</summary>
        public void CancelTest()
        {
            cts?.Cancel();
        }

        public override string ToString() => Resources.SSH;
    }
}
