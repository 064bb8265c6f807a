using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Tool pane: the service's output as it arrives (ServerOutputView shows its OutputVM). The object server's log object
    /// sends each line the service logs, alone (LogEvent) or in batches (LogEvents).
    /// </summary>
    public class ServerOutputViewModel : ToolItemViewModel
    {
        /// <summary>The object server's log object.</summary>
        public const string LOG_OBJECT_ID = "7B7E4E00DF214DA59E357AC32F119DC0";

        /// <summary>The lines kept; the oldest go first.</summary>
        public const int MAX_ENTRIES = 1000;

        private uint logEventId, logEventsId;

        public ServerOutputViewModel() : base(Resources.SERVER_OUTPUT) { }

        public BaseVerboseViewModel OutputVM { get; } = new BaseVerboseViewModel();

        /// <summary>Subscribes to the log object's events (a user who may not reach it sees no output).</summary>
        public async Task StartAsync()
        {
            if (!MainViewModel.Instance.HasObject(LOG_OBJECT_ID))
                return;
            logEventId = await MainViewModel.Instance.SubscribeAsync(LOG_OBJECT_ID, "LogEvent",
                args => MainViewModel.Instance.Context.Post(x => Add((byte)args[0], (string)args[1]), null));
            logEventsId = await MainViewModel.Instance.SubscribeAsync(LOG_OBJECT_ID, "LogEvents", args => MainViewModel.Instance.Context.Post(x =>
            {
                var levels = (byte[])args[0];
                var messages = (string[])args[1];
                for (var i = 0; i < messages.Length; i++)
                    Add(levels[i], messages[i]);
            }, null));
        }

        private void Add(byte level, string message)
        {
            OutputVM.Add(new ServerLogEntryViewModel((Level)level, message));
            while (OutputVM.ItemVMs.Count > MAX_ENTRIES)
                OutputVM.ItemVMs.RemoveAt(0);
        }
    }
}
