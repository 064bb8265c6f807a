/*
 * Maps a BaseEntry into a flat document for the Nest Elasticsearch client. Each converted entry
 * gets a fresh 32-digit hex GUID as its id. HostKey holds the lower-cased host next to the
 * original Host, and both fields are mapped as keywords so they are matched whole rather than
 * split into words.
 */
using Nest;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using XPlatformShared.Data;

namespace ServerManagerService
{
    public class BaseElasticSearchEntryDoc : IBaseLogEntry
    {
        public string Id { get; set; }

        [Keyword]
        public string Host { get; set; }

        [Keyword]
        public string HostKey { get; set; }

        public DateTime Date { get; set; }
        public FlagTypes Flag { get; set; }
        public string Notes { get; set; }

        public BaseElasticSearchEntryDoc() { }

        /// <summary>
        /// Throws if e or e.Host is null, because the host is lower-cased without a check.
        /// </summary>
        public BaseElasticSearchEntryDoc(BaseEntry e)
        {
            Id = Guid.NewGuid().ToString("N");
            Host = e.Host;
            HostKey = e.Host.ToLower();
            Date = e.DateTime;
            Flag = e.Flag;
            Notes = e.Notes;
        }
    }
}
