/*
 * Builds a NEST ElasticClient from an ElasticSearchDataProviderModel. Open assembles the
 * connection settings: the URI, an index for each document type, an optional client certificate
 * and optional credentials. Only then does it create the client. The public client field stays
 * null until Open runs and goes back to null after Close or Dispose, so callers must open before
 * they query. Calling Open again replaces the client with a newly configured one.
 */
using Elasticsearch.Net;
using Nest;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using ServerManagerLibrary;
using XPlatformServer;
using XPlatformShared;
using Level = XPlatformShared.Level;

namespace ServerManagerService
{
    public class ElasticSearchBase : System.IDisposable
    {
        /// <summary>
        /// Documents whose type has no DefaultMappingFor entry below are sent to this index.
        /// </summary>
        private const string DEFAULT_INDEX = "cb";
        public const string EVENT_LOG_INDEX = "eventlog-entries";
        public const string SYSLOG_INDEX = "syslog-entries";
        public const string TEXT_LOG_INDEX = "textlog-entries";
        public const string GRAPH_AUDIT_LOG_INDEX = "graphauditlog-entries";
        public const string SNMP_TRAP_INDEX = "snmptrap-entries";
        public const string DATE_TIME_FORMAT = "yyyy-MM-ddTHH:mm:ssZ";
        public const string DATE_FORMAT = "yyyy-MM-dd";
        public const int MAX_ITEMS = 10_000;

        /// <summary>
        /// Read directly by the repositories; null before Open and after Close or Dispose.
        /// </summary>
        public ElasticClient client;
        private readonly ElasticSearchDataProviderModel model;
        private CancellationToken cancellationToken;
        private readonly IBaseLogger logger;

        public ElasticSearchBase(ElasticSearchDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken)
        {
            this.model = model;
            this.logger = logger;
            this.cancellationToken = cancellationToken;
        }

        public void Dispose()
        {
            // Only drops the reference; nothing else is released here, so a later Open is needed
            // before the client is used again.
            this.client = null;
        }

        public void Open()
        {
            // The Uri constructor throws if model.Uri is null or is not an absolute URI, so Open
            // fails before any certificate work.
            var setting = new ConnectionSettings(new Uri(model.Uri))
                .DefaultIndex(DEFAULT_INDEX)
                .DefaultMappingFor<ElasticSearchEventLogEntryDoc>(m => m.IndexName(EVENT_LOG_INDEX))
                .DefaultMappingFor<ElasticSearchSyslogEntryDoc>(m => m.IndexName(SYSLOG_INDEX))
                .DefaultMappingFor<ElasticSearchTextLogEntryDoc>(m => m.IndexName(TEXT_LOG_INDEX))
                .DefaultMappingFor<ElasticSearchGraphAuditLogEntryDoc>(m => m.IndexName(GRAPH_AUDIT_LOG_INDEX))
                .DefaultMappingFor<ElasticSearchSnmpTrapEntryDoc>(m => m.IndexName(SNMP_TRAP_INDEX));

            if (this.model.Encrypt)
            {
                // finfo doubles as a flag: it stays non-null only when the configured value names
                // an existing file. A missing file or any exception from FileInfo, such as invalid
                // path characters, leaves it null.
                FileInfo finfo = null;
                try
                {
                    finfo = new FileInfo(this.model.CertificatePathOrName);
                    if (finfo.Exists)
                    {
                        Log(Level.INFO, Resources.ELASTIC_ENCRYPTION_SUCCESS, new Dictionary<string, object>() { { Resources.ELASTIC_ENCRYPTION_SSL_CERTIFICATE, model.CertificatePathOrName } });
                        setting.ClientCertificate(this.model.CertificatePathOrName);
                    }
                    else finfo = null;
                }
                catch (Exception) { }
                if (finfo == null)
                {
                    // When no file is found, the value is treated as a certificate subject name,
                    // so "server01" is looked up as "CN=server01".
                    var cert = Session.GetCertificateFromStore("CN=" + this.model.CertificatePathOrName, null);
                    // A certificate found neither on disk nor in the store aborts Open, and the
                    // configured name is added to the message.
                    if (cert == null)
                    {
                        var kvps = new Dictionary<string, object>() { { Resources.ELASTIC_ENCRYPTION_SSL_CERTIFICATE, model.CertificatePathOrName } };
                        var add = kvps.ToLine();
                        throw new Exception(Resources.ELASTIC_CERTIFICATE_NOT_FOUND + "  " + add);
                    }
                    Log(Level.INFO, Resources.ELASTIC_ENCRYPTION_SUCCESS, new Dictionary<string, object>() { { Resources.ELASTIC_ENCRYPTION_SSL_CERTIFICATE, model.CertificatePathOrName }, { Resources.FRIENDLY_NAME, cert.FriendlyName } });
                    setting.ClientCertificate(cert);
                }
            }

            // Auth types other than these two add no credentials.
            switch (this.model.AuthType)
            {
                case ElasticAuthTypes.BASIC:
                    setting.BasicAuthentication(this.model.User, this.model.Pswd);
                    break;

                case ElasticAuthTypes.API_KEY:
                    setting.ApiKeyAuthentication(this.model.ApiKeyId, this.model.ApiKey);
                    break;
            }
            // The client is assigned only after certificate resolution succeeds, so a throw above
            // leaves any earlier client in place.
            client = new ElasticClient(setting);
        }

        public void Close()
        {
            Dispose();
        }

        /// <summary>
        /// Each message is prefixed with the runtime type name, and a null logger turns logging
        /// into a no-op.
        /// </summary>
        private void Log(Level level, string message)
        {
            if (this.logger != null)
            {
                this.logger.Log(level, "[" + this.GetType().Name + "] " + message);
            }
        }
        private void Log(Level level, string message, Dictionary<string, object> kvps)
        {
            if (this.logger != null)
            {
                this.logger.Log(level, "[" + this.GetType().Name + "] " + message, kvps);
            }
        }
    }
}
