using System;
using System.Collections.Generic;

namespace XPlatformShared
{
    /// <summary>
    /// Raised, or stored on a result, when a monitor's threshold is crossed. It is not a failure of
    /// the monitor itself: the details say what was measured and which threshold fired.
    /// </summary>
    public class MonitorException : Exception
    {
        public MonitorException(string message)
            : base(message)
        {
            Details = new Dictionary<string, object>();
        }

        public MonitorException(string message, Dictionary<string, object> details)
            : base(message.AppendKvps(details))
        {
            Details = details ?? new Dictionary<string, object>();
        }

        /// <summary>A threshold with one detail (what was measured and its value).</summary>
        public MonitorException(string message, string key, object value)
            : this(message, new Dictionary<string, object> { { key, value } })
        {
        }

        public Dictionary<string, object> Details { get; private set; }
    }
}
