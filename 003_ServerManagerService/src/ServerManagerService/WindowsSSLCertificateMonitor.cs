/*
 * Runs one check over the certificates of a host's personal store and returns them as a collection
 * result. Initialize must run before ExecuteWithResult, since it reads the monitor's settings from
 * the template. Each certificate not excluded is checked for its chain when ValidateChain is set,
 * and otherwise, or when the chain validates, for expiry against the configured days.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Checks each certificate of the host's personal store, except the excluded thumbprints, as
    /// the SSL certificate monitor checks one; with ValidateChain a certificate whose chain does
    /// not validate is an error. The result holds one item per certificate, keyed by thumbprint;
    /// the first failed item's exception is the run's.
    /// </summary>
    public class WindowsSSLCertificateMonitor : BaseFunctionMonitor
    {
        /// <summary>
        /// Set by Initialize; null before it.
        /// </summary>
        private WindowsSSLCertificateMonitorModel typeModel;

        public WindowsSSLCertificateMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
        }

        protected override void Initialize(bool controlThread)
        {
            base.Initialize(controlThread);
            typeModel = (WindowsSSLCertificateMonitorModel)Template.TypeModel;
        }

        public override ResultTypes ResultType => ResultTypes.WindowsSslCertificate;

        public override Task<SResultModel> ExecuteWithResult(object sender)
        {
            var srm = new SResultModel(ResultType);
            var collectionRM = (BaseCollectionResultModel)srm.ResultModel;
            // Exclusions may be typed with spaces, e.g. "AB CD 12" becomes "ABCD12", and are
            // compared without case.
            var excluded = typeModel.Exclusions.Items.Select(i => i.Replace(" ", string.Empty)).ToList();

            foreach (var cert in WindowsSslCertificateHelper.GetCertificates(Host, (StoreLocation)typeModel.StoreLocation))
            {
                if (excluded.Contains(cert.Thumbprint, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }
                var irm = new WindowsSSLCertificateItemResultModel(cert.Thumbprint)
                {
                    Caption = cert.Subject,
                    Model = new X509Certificate2Model(cert, null),
                };
                // A chain failure takes the place of the expiry check, so such a certificate is
                // not also checked for expiry.
                if (typeModel.ValidateChain && !cert.Verify())
                {
                    irm.Exception = new MonitorException(Resources.CERTIFICATE_MONITOR_CONTAINS_CHAIN_ERRORS.AppendKvp(Resources.ISSUED_TO, cert.Subject));
                    irm.State = ResultState.Error;
                }
                else
                {
                    SSLCertificateMonitor.CheckExpiration(cert, typeModel.Days, irm);
                }
                // The trigger message is the exception's, null when no exception was set.
                irm.TriggerMessage = irm.Exception?.Message;
                irm.EndTime = DateTime.Now;
                Log(Level.Debug, irm.DisplayMessage.AppendKvp(Resources.SUBJECT, cert.Subject));
                // Items are set by thumbprint, so the result holds one item for each certificate
                // read.
                collectionRM.Set(irm);
            }

            collectionRM.SetState();
            var failed = collectionRM.ResultItems.FirstOrDefault(i => i.Exception != null);
            if (failed != null)
            {
                collectionRM.Exception = failed.Exception;
            }
            collectionRM.EndTime = DateTime.Now;
            // The work is synchronous; the result is returned as a completed task.
            return Task.FromResult(srm);
        }
    }
}
