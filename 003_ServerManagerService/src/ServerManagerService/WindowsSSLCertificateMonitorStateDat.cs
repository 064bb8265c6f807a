using ServerManagerLibrary;

namespace ServerManagerService
{
    /// <summary>
    /// Keeps the saved state of the Windows certificate store monitor: one item per certificate.
    /// </summary>
    public class WindowsSSLCertificateMonitorStateDat : BaseCollectionMonitorStateDat
    {
        protected override byte Version
        {
            get
            {
                return 1;
            }
        }

        public WindowsSSLCertificateMonitorStateDat(HostModel hostModel, TemplateModel templateModel)
            : base(hostModel, templateModel)
        {
            // New state is marked with the monitor's result type; saved state keeps its items.
            if (SResultModel.Type == ResultTypes.None)
            {
                SResultModel.Type = ResultTypes.WindowsSslCertificate;
            }
        }
    }
}
