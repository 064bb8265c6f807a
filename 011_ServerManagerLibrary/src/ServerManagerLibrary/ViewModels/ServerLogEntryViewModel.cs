using System;
using XPlatformShared;

namespace ServerManagerLibrary
{
    /// <summary>One line of a service's progress output: when, how serious, what.</summary>
    public class ServerLogEntryViewModel : BaseViewModel
    {
        public ServerLogEntryViewModel(Level level, string message)
        {
            Level = level;
            Message = message;
        }

        public DateTime Time { get; } = DateTime.Now;

        public Level Level { get; }

        public string Message { get; }

        public override string ToString() => $"{Time:T} {Level} {Message}";
    }
}
