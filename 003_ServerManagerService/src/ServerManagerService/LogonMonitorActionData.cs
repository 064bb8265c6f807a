using ServerManagerLibrary;
using System;
using System.Collections.Generic;

namespace ServerManagerService
{
    /// <summary>
    /// What the actions of a logon monitor are told about one logon event: the entry, the account
    /// (domain/user) and what happened. Adds them to the metadata and the {USER} and
    /// {DESCRIPTION} tags.
    /// </summary>
    public class LogonMonitorActionData : MonitorActionData
    {
        public CBEventLogEntry Entry { get; }
        public string User { get; }
        public string Description { get; }

        public LogonMonitorActionData(ExecutableState state, LogonMonitor monitor, SResultModel result, CBEventLogEntry entry, string user, string description)
            : base(state, monitor.Model, result)
        {
            Entry = entry;
            User = user;
            Description = description;
        }

        protected override Dictionary<string, object> SimpleMetaData
        {
            get
            {
                var meta = base.SimpleMetaData;
                meta[Resources.USER] = User;
                meta[Resources.DESCRIPTION] = Description;
                return meta;
            }
        }

        public override string ReplaceTags(string buf, bool iterateItems, bool isHtml)
        {
            buf = base.ReplaceTags(buf, iterateItems, isHtml);
            if (buf == null)
                return buf;
            if (buf.Contains("{USER}"))
                buf = buf.Replace("{USER}", isHtml ? (User ?? string.Empty).ToHtml(true) : User ?? string.Empty);
            if (buf.Contains("{DESCRIPTION}"))
                buf = buf.Replace("{DESCRIPTION}", isHtml ? (Description ?? string.Empty).ToHtml(true) : Description ?? string.Empty);
            return buf;
        }
    }
}
