using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformServer;
using XPlatformServer.Protocols;
using XPlatformShared;
using XPlatformShared.IO;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.Roap;

namespace ServerManagerService
{
    /// <summary>
    /// The object the agents (001) talk to. An agent says hello for its host, which the service then
    /// lists as a host; it gets the agent templates assigned to that host that are due, and sends
    /// back its inventory, the results of those templates (state and history are kept as the
    /// service's own monitors keep theirs, text-log lines go to the log repository) and event log
    /// entries and backups. The settings (PushServer.dat): while enabled, agents keep their session
    /// open and ask again every minute.
    /// </summary>
    public class AgentServerObject : ObjectImplementationBase
    {
        private const string OBJECT_NAME = "Agent Server Object";
        private const string OBJECT_DESC = "Receives the agents' hellos, inventories, results and logs.";
        private const int DOWNLOAD_CHUNK_SIZE = 64 * 1024;

        public static AgentServerObject Instance;

        public AgentServerDat dat;

        /// <summary>The host each agent session said hello for.</summary>
        private readonly Dictionary<SessionBase, HostModel> hosts = new Dictionary<SessionBase, HostModel>();

        public AgentServerObject() : base("856D98CA752243AAB8DB2311F6293E71", OBJECT_NAME, OBJECT_DESC) { Instance = this; }

        public override void Initialize(Logger logger)
        {
            base.Initialize(logger);
            dat = new AgentServerDat();
        }

        /// <summary>The session has closed: its host is forgotten with its subscriptions.</summary>
        public override void UnSubscribe(RemoteObjectAccessProtocolServer oap)
        {
            base.UnSubscribe(oap);
            lock (hosts)
            {
                hosts.Remove(oap.Session);
            }
        }

        #region Session

        /// <summary>
        /// Records the agent's host (made when the service does not list it yet) and its last
        /// connection, and answers with what the agent runs now.
        /// </summary>
        [ObjectInterface]
        public HelloResponseModel Hello(object sender, string localIp, string host, string fqdn, string assemblyTitle, string version)
        {
            var hostModel = HostsObject.Instance.Get(sender, host) ?? HostsObject.Instance.Create(sender, new HostModel(host));
            lock (hosts)
            {
                hosts[((Sender)sender).Session] = hostModel;
            }
            var inventoryModel = HostsObject.Instance.GetInventory(hostModel);
            inventoryModel.LastConnection = DateTime.Now;
            HostsObject.Instance.Set(hostModel, inventoryModel);
            Log(sender, Level.Info, Resources.AGENT_SESSION_STARTED, new Dictionary<string, object>
            {
                { Resources.HOST, host }, { "FQDN", fqdn }, { "IP", localIp }, { assemblyTitle ?? string.Empty, version }
            });

            var response = GetResponse(hostModel);
            response.Inventory = inventoryModel.LastInventory == null || DateTime.Now - inventoryModel.LastInventory.Value > TimeSpan.FromDays(1);
            return response;
        }

        [ObjectInterface]
        public HelloResponseModel KeepAlive(object sender)
        {
            return GetResponse(GetHost(sender));
        }

        /// <summary>
        /// The agent templates assigned to the host that are due, the filters, and the schedule of
        /// the template that comes next for the agent's next connection.
        /// </summary>
        private HelloResponseModel GetResponse(HostModel hostModel)
        {
            var now = DateTime.Now;
            var response = new HelloResponseModel { Version = AboutViewModel.Version, KeepAlive = dat.Model.Enabled };
            var templates = HostsObject.Instance.GetAssignedTemplateTree(hostModel)
                .Where(t => t.IsAgentTemplate && t.TypeModel != null && t.ExecutionEnabledModel.Enabled && hostModel.ExecutionEnabledModel.Enabled)
                .Select(t => new { Template = t, State = MonitorsObject.Instance.GetState(hostModel, t) }).ToList();
            response.Templates = templates.Where(t => t.State.PendingExecution(now)).Select(t => WithLastResult(new TemplateModel(t.Template), t.State)).ToList();
            response.Filters = FiltersObject.Instance.dat.Items.ToList();
            var next = templates.Where(t => t.State.NextTimeToExecute != null).OrderBy(t => t.State.NextTimeToExecute).FirstOrDefault();
            if (next != null)
                response.ConnectionSchedule = SchedulesObject.Instance.GetCurrentScheduleModel(next.Template.SchedulesModel, next.State.SResultModel?.State ?? ResultState.Unknown) ?? response.ConnectionSchedule;
            return response;
        }

        /// <summary>The agent models that compare with the last result carry it to the agent.</summary>
        private static TemplateModel WithLastResult(TemplateModel templateModel, BaseStateDat state)
        {
            switch (templateModel.TypeModel)
            {
                case DirectorySizeMonitorAgentModel m: m.LastResultModel = state.SResultModel; break;
                case FileMonitorAgentModel m: m.LastResultModel = state.SResultModel; break;
                case FileIntegrityMonitorAgentModel m: m.LastResultModel = state.SResultModel; break;
            }
            return templateModel;
        }

        private HostModel GetHost(object sender)
        {
            lock (hosts)
            {
                if (sender is Sender s && hosts.TryGetValue(s.Session, out var hostModel))
                    return HostsObject.Instance.Get(hostModel.Id);
            }
            throw new InvalidOperationException(Resources.ERROR_ACCESS_DENIED);
        }

        #endregion

        #region Results

        [ObjectInterface]
        public void Inventory(object sender, HostInventoryModel model)
        {
            var hostModel = GetHost(sender);
            model.Id = hostModel.Id;
            model.LastInventory = model.LastConnection = DateTime.Now;
            model.TemplateCount = HostsObject.Instance.GetAssignedTemplateTree(hostModel).Count;
            HostsObject.Instance.Set(hostModel, model);
        }

        /// <summary>
        /// Keeps the result of an agent template as the monitors keep theirs: state with the next
        /// time, history, the clients told. Text-log lines go to the log repository first.
        /// </summary>
        [ObjectInterface]
        public async Task ExecuteMonitorAsync(object sender, uint templateId, SResultModel resultModel)
        {
            var hostModel = GetHost(sender);
            var templateModel = TemplatesObject.Instance.Get(templateId);
            if (resultModel.ResultModel is TextLogConsolidationResultModel rm)
            {
                var monitor = new TextLogConsolidationMonitor(hostModel, templateModel, DateTime.Now, MonitorsObject.Instance) { Sender = sender as Sender };
                foreach (var item in rm.ResultItems.Where(i => i.ResultModel is TextLogConsolidationItemResultModel irm && irm.Entries.Count > 0))
                    await monitor.SaveEntriesAsync(item, ((TextLogConsolidationItemResultModel)item.ResultModel).Entries.ToArray());
            }

            var state = MonitorsObject.Instance.GetState(hostModel, templateModel);
            long intervalTicks = 0;
            var now = DateTime.Now;
            state.Save(resultModel.StartTime, ManagerObject.Instance.CalculateNextTime(state, templateModel, resultModel.State, now, ref intervalTicks), resultModel);
            MonitorsObject.Instance.AppendHistory(hostModel, templateModel, resultModel);
            MonitorsObject.Instance.OnRunningStateUpdated(hostModel.Id, templateModel.Id, new MonitorStatusModel(false, state.SResultModel, state.LastTimeExecuted, state.NextTimeToExecute));
            HostsObject.Instance.OnStateUpdated(hostModel.Id);
        }

        #endregion

        #region Event logs

        /// <summary>
        /// Where the agent starts reading the log: the time of the last entry the repository holds
        /// for the host's log (a consolidation), or when the monitor last took entries of it.
        /// </summary>
        [ObjectInterface]
        public DateTime GetLastEventLogEntryDateTime(object sender, uint templateId, string log)
        {
            var hostModel = GetHost(sender);
            var templateModel = TemplatesObject.Instance.Get(templateId);
            if (templateModel.TypeModel is LogMonitorModel)
                return (MonitorsObject.Instance.GetState(hostModel, templateModel) as EventLogMonitorStateDat)?.Get<EventLogMonitorItemResultModel>(log)?.EndTime ?? default(DateTime);
            using (var logRep = EventLogRepositoryFactory.Create(hostModel.Name, log, this, cts.Token))
            {
                return logRep.GetLastEntry()?.DateTime ?? default(DateTime);
            }
        }

        [ObjectInterface]
        public Task SaveEventLogEntriesAsync(object sender, uint templateId, string log, CBEventLogEntry[] entries)
        {
            var monitor = new EventLogConsolidationMonitor(GetHost(sender), TemplatesObject.Instance.Get(templateId), DateTime.Now, MonitorsObject.Instance) { Sender = sender as Sender };
            foreach (var entry in entries)
                entry.SetLog(log);
            return monitor.SaveEntries(log, entries);
        }

        [ObjectInterface]
        public Task MonitorLogEntriesAsync(object sender, uint templateId, string log, DateTime startDT, int count, CBEventLogEntry[] entries)
        {
            var monitor = new EventLogMonitor(GetHost(sender), TemplatesObject.Instance.Get(templateId), DateTime.Now, MonitorsObject.Instance) { Sender = sender as Sender };
            foreach (var entry in entries)
                entry.SetLog(log);
            return monitor.MonitorEntriesAsync(log, startDT, (uint)count, entries);
        }

        /// <summary>
        /// A file an agent sent (userCommand: the template id), compressed: an event log's entries
        /// (EventLogEntriesDat), stored as SaveEventLogEntriesAsync stores them, or an event log
        /// backup (.evtx/.evt), kept in the host's folder under the event log backups.
        /// </summary>
        public override void OnStreamUploaded(SessionBase session, ushort commandId, FileInfo fi, uint userCommand, string fileName)
        {
            string decompressed = null;
            try
            {
                var sender = new Sender(session);
                var hostModel = GetHost(sender);
                var templateModel = TemplatesObject.Instance.Get(userCommand);
                decompressed = XFile.Decompress(fi.FullName);
                if (templateModel.TypeModel is LogBackupModel)
                {
                    var path = Path.Combine(CBPath.DefaultEvtFileBackup, XFile.ReplaceReservedCharacters(hostModel.Name));
                    Directory.CreateDirectory(path);
                    File.Copy(decompressed, Path.Combine(path, Path.GetFileName(decompressed)), true);
                }
                else
                {
                    var entriesDat = new EventLogEntriesDat(new FileInfo(decompressed));
                    SaveEventLogEntriesAsync(sender, userCommand, entriesDat.Log, entriesDat.Entries).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                Log(ex);
            }
            finally
            {
                XFile.Delete(decompressed);
                fi.Delete();
            }
        }

        #endregion

        #region Download

        /// <summary>The agent installer, sent to agents older than the service.</summary>
        public static string AgentInstallerFileName => Path.Combine(CBPath.InstallDirectory, "ServerManagerAgentInstaller.exe");

        [ObjectInterface]
        public event DownloadEventDelegate DownloadEvent;
        public delegate void DownloadEventDelegate(object sender, byte[] chunk, bool last);

        /// <summary>Sends the agent installer in chunks to the caller's subscription.</summary>
        [ObjectInterface]
        public void SubscribeToDownload(object sender, uint subscriptionId)
        {
            var session = ((Sender)sender).Session;
            Log(sender, Level.Info, Resources.AGENT_DOWNLOADING_UPDATE.AppendKvp(Resources.FILE, AgentInstallerFileName));
            var bytes = File.ReadAllBytes(AgentInstallerFileName);
            for (int offset = 0; offset < bytes.Length || offset == 0; offset += DOWNLOAD_CHUNK_SIZE)
            {
                var chunk = bytes.Skip(offset).Take(DOWNLOAD_CHUNK_SIZE).ToArray();
                bool last = offset + DOWNLOAD_CHUNK_SIZE >= bytes.Length;
                FireEventSubscriptions(nameof(DownloadEvent), subscriptionId, new object[] { null, chunk, last }, session, true);
                if (last)
                    break;
            }
        }

        [ObjectInterface]
        public void UnSubscribeFromDownload(object sender, uint subscriptionId)
        {
            UnSubscribeFromEvent(subscriptionId);
        }

        #endregion
    }
}
