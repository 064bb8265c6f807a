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
        public override void ViewDetail() => ViewDetail(null);

        /// <summary>Shows the log's table document, opening it once with the options given (the merge document's), or else those the console asks for.</summary>
        public void ViewDetail(LogViewerOptionsViewModel optionsVM)
        {
            var doc = MainViewModel.Instance.DocumentVMs.FirstOrDefault(d => d.Node == this && !(d is MergeDocViewModel)) ?? CreateTableDoc(optionsVM);
            if (doc != null)
                MainViewModel.Instance.ViewDetail(doc, true);
        }

        /// <summary>The viewer options of the log's kind, as they start (the merge document shows them).</summary>
        public LogViewerOptionsViewModel CreateOptionsVM()
        {
            switch (Model.LogType)
            {
                case LogTypes.EventLog:
                    return new EventLogViewerOptionsViewModel();
                case LogTypes.TextLog:
                    return new TextLogViewerOptionsViewModel();
                case LogTypes.SnmpTrap:
                    return new SnmpTrapViewerOptionsViewModel();
                default:
                    return new LogViewerOptionsViewModel(Model.LogType);
            }
        }

        private DocumentViewModel CreateTableDoc(LogViewerOptionsViewModel optionsVM)
        {
            switch (Model.LogType)
            {
                case LogTypes.EventLog:
                    var eventLogOptions = Options(optionsVM, Commands.GetEventLogViewerOptionsViewModel);
                    return eventLogOptions == null ? null : new EventLogTableDocViewModel(this, eventLogOptions);
                case LogTypes.Syslog:
                    var syslogOptions = Options(optionsVM, Commands.GetSyslogViewerOptionsViewModel);
                    return syslogOptions == null ? null : new SyslogTableDocViewModel(this, syslogOptions);
                case LogTypes.TextLog:
                    var textLogOptions = Options(optionsVM, Commands.GetTextLogViewerOptionsViewModel);
                    return textLogOptions == null ? null : new TextLogTableDocViewModel(this, textLogOptions);
                case LogTypes.GraphAuditLog:
                    var graphAuditLogOptions = Options(optionsVM, Commands.GetGraphAuditLogViewerOptionsViewModel);
                    return graphAuditLogOptions == null ? null : new GraphAuditLogTableDocViewModel(this, graphAuditLogOptions);
                case LogTypes.SnmpTrap:
                    var snmpTrapOptions = Options(optionsVM, Commands.GetSnmpTrapViewerOptionsViewModel);
                    return snmpTrapOptions == null ? null : new SnmpTrapTableDocViewModel(this, snmpTrapOptions);
                case LogTypes.Monitor:
                    var monitorOptions = Options(optionsVM, Commands.GetMonitorViewerOptionsViewModel);
                    return monitorOptions == null ? null : new MonitorTableDocViewModel(this, monitorOptions);
                default:
                    throw new NotSupportedException(Model.LogType.ToString());
            }
        }

        /// <summary>The options given; else those the console asks the user for (null when cancelled); the defaults where the console asks nothing.</summary>
        private T Options<T>(LogViewerOptionsViewModel given, Func<object, T> ask) where T : LogViewerOptionsViewModel => given as T ?? (ask != null ? ask(this) : (T)CreateOptionsVM());
    }
}
