using System;
using System.Threading.Tasks;
using XPlatformShared.Protocols;

namespace ServerManagerLibrary
{
    /// <summary>
    /// An interactive shell on a host through the service's SSH shell object, with the terminal
    /// settings of an SSH monitor template (ConsoleControl shows it): lines the user types go to the
    /// shell, and the shell's output comes back to WriteOutput.
    /// </summary>
    public class SshShellTabViewModel : BaseViewModel, IHelpTopic
    {
        private uint subscriptionId;

        public SshShellTabViewModel(HostModel host, TemplateModel template)
        {
            Host = host;
            Template = template;
        }

        public HostModel Host { get; }

        /// <summary>The SSH monitor template whose terminal settings the shell takes.</summary>
        public TemplateModel Template { get; }

        /// <summary>Shows output of the shell (the console sets it once loaded); called on the user interface's context.</summary>
        public Action<string> WriteOutput { get; set; }

        /// <summary>Opens the shell the first time the view has loaded.</summary>
        public override void InitializationComplete()
        {
            if (IsInitialized)
                return;
            base.InitializationComplete();
            OpenAsync().FireAndForget();
        }

        /// <summary>Opens the shell on the host through the service.</summary>
        public async Task OpenAsync()
        {
            subscriptionId = await MainViewModel.Instance.SubscribeToSshShell(Host, Template, OnResponse);
        }

        /// <summary>Writes a line (a command, or the answer to a prompt) to the shell.</summary>
        public Task WriteLineAsync(string line)
        {
            return MainViewModel.Instance.SshShellWriteLine(subscriptionId, line);
        }

        /// <summary>Closes the shell.</summary>
        public Task CloseAsync()
        {
            return MainViewModel.Instance.UnsubscribeFromSshShell(subscriptionId);
        }

        /// <summary>The event's arguments are (subscription id, output).</summary>
        private void OnResponse(ObjectInterfaceDefinition oid, Event e, object[] parameters)
        {
            MainViewModel.Instance.Context.Post(x => WriteOutput?.Invoke((string)parameters[1]), null);
        }

        public override string ToString() => Resources.SSH_SHELL;
    }
}
