using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Reads the certificate the host presents on the template's port over TLS and rates how
    /// close it is to expiry: warning within the template's days or when not valid yet, error once
    /// expired. A failed connection or handshake (a name mismatch, or with ValidateChain a chain
    /// error) is critical.
    /// </summary>
    public class SSLCertificateMonitor : BaseFunctionMonitor
    {
        private SSLCertificateMonitorModel typeModel;

        /// <summary>
        /// The certificate read by the last run, or null when none was read.
        /// </summary>
        public X509Certificate2 certificate;

        public SSLCertificateMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
        }

        protected override void Initialize(bool controlThread)
        {
            base.Initialize(controlThread);
            typeModel = (SSLCertificateMonitorModel)Template.TypeModel;
        }

        public override ResultTypes ResultType => ResultTypes.SslCertificate;

        /// <summary>
        /// Sets the state, and the exception of a warning or an error, of a certificate checked
        /// against the days before expiry that warn. Local time is compared with the certificate's
        /// local-time dates.
        /// </summary>
        public static void CheckExpiration(X509Certificate2 cert, int days, BaseResultModel rm)
        {
            var today = DateTime.Now;
            if (today < cert.NotBefore)
            {
                rm.State = ResultState.Warning;
                rm.Exception = new MonitorException(string.Format(Resources.CERTIFICATE_MONITOR_NOT_VALID_UNTIL, cert.NotBefore));
                return;
            }
            // Remaining lifetime; a negative value means the certificate has already expired.
            var ts = new TimeSpan(cert.NotAfter.Ticks - today.Ticks);
            if (ts.Ticks < 0)
            {
                var kvps = new Dictionary<string, object> { { Resources.DATE, cert.NotAfter.ToShortDateString() } }.ToLine();
                rm.Exception = new MonitorException(Resources.CERTIFICATE_MONITOR_EXPIRED_ON + "  " + kvps);
                rm.State = ResultState.Error;
            }
            else if (ts.TotalDays <= days)
            {
                // The days shown are truncated, so 29.9 days left reads as 29.
                var kvps = new Dictionary<string, object> { { Resources.DAYS, (int)ts.TotalDays }, { Resources.DATE, cert.NotAfter.ToShortDateString() } }.ToLine();
                rm.Exception = new MonitorException(Resources.CERTIFICATE_MONITOR_EXPIRES_IN + "  " + kvps);
                rm.State = ResultState.Warning;
            }
            else
            {
                rm.Message = Resources.CERTIFICATE_MONITOR_EXPIRES_ON + ": " + cert.NotAfter.ToShortDateString();
                rm.State = ResultState.OK;
            }
        }

        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            var srm = new SResultModel(ResultType);
            var rm = (SSLCertificateMonitorResultModel)srm.ResultModel;
            var kvps = new Dictionary<string, object> { { Resources.HOST, Host.Name }, { Resources.PORT, typeModel.Port } };
            certificate = null;

            try
            {
                using (var client = new TcpClient())
                {
                    await client.ConnectAsync(Host.Name, typeModel.Port);
                    var validator = new BaseTcpClient(typeModel.ValidateChain, (level, message) => Log(level, message));
                    // The certificate is kept before it is validated, so a certificate that fails
                    // validation is still available to the caller.
                    using (var ssl = new SslStream(client.GetStream(), false, (s, cert, chain, errors) =>
                    {
                        if (cert != null)
                        {
                            certificate = new X509Certificate2(cert);
                        }
                        return validator.ValidateServerCertificate(s, cert, chain, errors);
                    }))
                    {
                        await ssl.AuthenticateAsClientAsync(Host.Name, null, (SslProtocols)typeModel.Protocol, false);
                    }
                }
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                // Refused, reset, or a handshake that failed or whose certificate did not
                // validate (the validation's own message is the innermost one).
                kvps.Add(Resources.ERROR, e.GetBaseException().Message);
                rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                rm.State = ResultState.Critical;
            }

            if (certificate != null)
            {
                rm.Model = new X509Certificate2Model(certificate, $"{Host.Name}:{typeModel.Port}");
                if (rm.Exception == null)
                {
                    CheckExpiration(certificate, typeModel.Days, rm);
                }
            }
            Log(Level.Info, rm.DisplayMessage);
            rm.EndTime = DateTime.Now;
            return srm;
        }
    }
}
