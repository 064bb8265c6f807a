using System;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>A log kept in a data provider of the log repository, ticked to pick it; a double click opens its table document.</summary>
    public class LogRepositoryLogViewModel : TreeNodeViewModel
    {
        private string name;

        public LogRepositoryLogViewModel(DataProviderViewModel parent, LogRepositoryLogModel model) : base(parent)
        {
            Model = model;
            name = model.ToString();
        }

        /// <summary>The data provider, kind, host and log.</summary>
        public LogRepositoryLogModel Model { get; }

        public DataProviderModel DataProviderModel => ((DataProviderViewModel)Parent).Model;

        public override string Name
        {
            get => name;
            set => name = value;
        }

        public override uint Id => DataProviderModel.Id;

        public override bool IsLastNode => true;

        /// <summary>Shows the log's table document, opening it once with the viewer options the console asks for (none opens when they are cancelled).</summary>
        public override void ViewDetail()
        {
            var doc = MainViewModel.Instance.DocumentVMs.FirstOrDefault(d => d.Node == this) ?? CreateTableDoc();
            if (doc != null)
                MainViewModel.Instance.ViewDetail(doc, true);
        }

        private DocumentViewModel CreateTableDoc()
        {
            switch (Model.LogType)
            {
                case LogTypes.EventLog:
                    var eventLogOptions = Options(Commands.GetEventLogViewerOptionsViewModel, () => new EventLogViewerOptionsViewModel());
                    return eventLogOptions == null ? null : new EventLogTableDocViewModel(this, eventLogOptions);
                case LogTypes.Syslog:
                    var syslogOptions = Options(Commands.GetSyslogViewerOptionsViewModel, () => new LogViewerOptionsViewModel(LogTypes.Syslog));
                    return syslogOptions == null ? null : new SyslogTableDocViewModel(this, syslogOptions);
                case LogTypes.TextLog:
                    var textLogOptions = Options(Commands.GetTextLogViewerOptionsViewModel, () => new TextLogViewerOptionsViewModel());
                    return textLogOptions == null ? null : new TextLogTableDocViewModel(this, textLogOptions);
                case LogTypes.GraphAuditLog:
                    var graphAuditLogOptions = Options(Commands.GetGraphAuditLogViewerOptionsViewModel, () => new LogViewerOptionsViewModel(LogTypes.GraphAuditLog));
                    return graphAuditLogOptions == null ? null : new GraphAuditLogTableDocViewModel(this, graphAuditLogOptions);
                case LogTypes.SnmpTrap:
                    var snmpTrapOptions = Options(Commands.GetSnmpTrapViewerOptionsViewModel, () => new SnmpTrapViewerOptionsViewModel());
                    return snmpTrapOptions == null ? null : new SnmpTrapTableDocViewModel(this, snmpTrapOptions);
                case LogTypes.Monitor:
                    var monitorOptions = Options(Commands.GetMonitorViewerOptionsViewModel, () => new LogViewerOptionsViewModel(LogTypes.Monitor));
                    return monitorOptions == null ? null : new MonitorTableDocViewModel(this, monitorOptions);
                default:
                    throw new NotSupportedException(Model.LogType.ToString());
            }
        }

        /// <summary>The options the console asks the user for (null when cancelled); the defaults where the console asks nothing.</summary>
        private T Options<T>(Func<object, T> ask, Func<T> defaults) where T : LogViewerOptionsViewModel => ask != null ? ask(this) : defaults();
    }
}
