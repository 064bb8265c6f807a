using ServerManagerLibrary;

namespace ServerManagerService
{
    /// <summary>
    /// The saved state of an SNMP get monitor: the last variable read, kept by the base.
    /// </summary>
    public class SnmpGetMonitorStateDat : BaseMonitorStateDat
    {
        /// <summary>Saved-state format version of SNMP get monitors.</summary>
        protected override byte Version { get { return 1; } }

        public SnmpGetMonitorStateDat(HostModel hostModel, TemplateModel templateModel)
            : base(hostModel, templateModel) { }
    }
}
