// Stand-in for Windows' System.Diagnostics.Eventing.Reader, which Mono lacks: the enums and
// exceptions the project's files name, with Windows' values.
using System;

namespace System.Diagnostics.Eventing.Reader
{
    /// <summary>Whether a query's path is a log name or an exported log file.</summary>
    public enum PathType
    {
        LogName = 1,
        FilePath = 2
    }

    /// <summary>How a remote session signs in.</summary>
    public enum SessionAuthentication
    {
        Default = 0,
        Negotiate = 1,
        Kerberos = 2,
        Ntlm = 3
    }

    /// <summary>The standard levels of an event.</summary>
    public enum StandardEventLevel
    {
        LogAlways = 0,
        Critical = 1,
        Error = 2,
        Warning = 3,
        Informational = 4,
        Verbose = 5
    }

    /// <summary>What a log does when it is full.</summary>
    public enum EventLogMode
    {
        Circular = 0,
        AutoBackup = 1,
        Retain = 2
    }

    /// <summary>An error of the event log service.</summary>
    [Serializable]
    public class EventLogException : Exception
    {
        public EventLogException() { }
        public EventLogException(string message) : base(message) { }
        public EventLogException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>The log (channel) asked for does not exist.</summary>
    [Serializable]
    public class EventLogNotFoundException : EventLogException
    {
        public EventLogNotFoundException() : base("The specified channel could not be found.") { }
        public EventLogNotFoundException(string message) : base(message) { }
    }
}
