using XPlatformShared.Protocols;

namespace XPlatformShared
{
    /// <summary>One server log message; level is a Level as its byte.</summary>
    public delegate void LogEventDelegate(byte level, string message);

    /// <summary>Several server log messages at once; levels[i] is the level of messages[i].</summary>
    public delegate void LogEventsDelegate(byte[] levels, string[] messages);

    /// <summary>A licence was applied or removed; path is the licence file ("" when none), error "" when none.</summary>
    public delegate void LicenseUpdatedEventDelegate(string path, License license, string error);

    /// <summary>The server log object: its messages as events.</summary>
    public interface ILogObject
    {
        event LogEventDelegate LogEvent;

        event LogEventsDelegate LogEvents;
    }

    /// <summary>The server licence object.</summary>
    public interface ILicenseObject
    {
        event LicenseUpdatedEventDelegate LicenseUpdatedEvent;

        License[] Read(object sender);

        License Register(object sender, string email, string key);

        License RegisterEx(object sender, string email, string key, int nodeCount);

        License SetNodeCount(object sender, string key, string mac, int newMaxNodesCount);

        License Unregister(object sender, string key, string mac);
    }
}
