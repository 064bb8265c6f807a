/*
 * Reads the certificate embedded in a signed file and classifies it by its validity window. On
 * Unix hosts the file is first downloaded through FileSystemService into a local temp file,
 * because the certificate is read from a local path. On other hosts the file is read in place. The
 * result model records the certificate, plus a warning when the certificate is not yet valid or is
 * close to expiry, or an error when it has expired. The base class drives the run and calls the
 * factory overrides to build the result models.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformShared.IO;

namespace ServerManagerService
{
    public class DigitalSignatureMonitor : BaseFileFunctionMonitor<NameItemModel, DigitalSignatureMonitorResultModel, DigitalSignatureMonitorItemResultModel>
    {
        private DigitalSignatureMonitorModel _model;

        public DigitalSignatureMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer) { }

        protected override void Initialize(bool controlThread)
        {
            base.Initialize(controlThread);
            // The cast throws if the template's type model is of another kind. The files model
            // assigned to typeModel is also what the Unix download path reads
            // IgnoreFileSystemNotFoundErrors from.
            _model = (DigitalSignatureMonitorModel)Template.TypeModel;
            typeModel = _model.FilesModel;
        }

        public override ResultTypes ResultType => ResultTypes.DigitalSignature;
        protected override SResultModel CreateResultModel(DigitalSignatureMonitorItemResultModel irm) => new SResultModel(irm);
        /// <summary>
        /// Whether an exception was passed decides which constructor is used, so an item that
        /// failed is recorded with its exception.
        /// </summary>
        protected override DigitalSignatureMonitorItemResultModel CreateItemResultModel(NameItemModel itemModel, Exception ex = null)
        {
            return ex == null 
                ? new DigitalSignatureMonitorItemResultModel(itemModel.Name) 
                : new DigitalSignatureMonitorItemResultModel(itemModel.Name, ex);
        }

        protected override DigitalSignatureMonitorItemResultModel CreateItemResultModel(string mask, string fileName)
        {
            return new DigitalSignatureMonitorItemResultModel(mask, fileName);
        }

        protected override DigitalSignatureMonitorItemResultModel CreateItemResultModel(string mask, ResultState state, string message)
        {
            return new DigitalSignatureMonitorItemResultModel(mask, state, message);
        }

        protected override DigitalSignatureMonitorResultModel CreateResultModel() => new DigitalSignatureMonitorResultModel();
        protected override DigitalSignatureMonitorResultModel CreateResultModel(DigitalSignatureMonitorResultModel model) => new DigitalSignatureMonitorResultModel(model);
        protected override async Task Execute(TextLogItemModelImpls<NameItemModel> impls, string fileName, DigitalSignatureMonitorItemResultModel resultModel)
        {
            var itemModel = impls.ItemModel;
            Log(Level.Debug, $"Checking SSL certificate... Mask: {itemModel.Name}  Filename: {fileName}");
            X509Certificate2 cert = null;
            // A temp file is used here because CreateFromSignedFile needs a local file.
            if (Host.IsUnix)
            {
                string tmpFileName = null;
                try
                {
                    tmpFileName = XFile.GetTempFileName();
                    using (var fsService = new FileSystemService(Host, cts))
                    {
                        try
                        {
                            using (var fs = XFile.Open(tmpFileName, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                await fsService.DownloadFile(fileName, fs);
                            }
                            cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(tmpFileName));
                        }
                        catch (Exception ex)
                        {
                            // When the ignore flag is set, the failure becomes a message and cert
                            // stays null, so none of the validity checks below run for this file.
                            if (!typeModel.IgnoreFileSystemNotFoundErrors)
                                throw;
                            resultModel.Message = Resources.SFTP_DOWNLOAD_ERROR + "  " + Resources.ERROR + ": " + ex.Message;
                        }
                    }
                }
                finally
                {
                    // Runs on success and on failure, so the downloaded copy is removed even when
                    // parsing throws.
                    XFile.Delete(tmpFileName);
                }
            }
            else
            {
                // On non-Unix hosts a missing file always throws, with no equivalent of the ignore
                // flag.
                if (!new FileInfo(fileName).Exists)
                    throw new FileNotFoundException();
                cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(fileName));
            }
            if (cert != null)
            {
                // The certificate details are only logged when a Sender is present. The result
                // model is filled either way.
                if (Sender != null)
                {
                    Log(Level.Debug, Resources.SUBJECT + ": " + cert.Subject);
                    Log(Level.Debug, Resources.ISSUER + ": " + cert.Issuer);
                    Log(Level.Debug, Resources.FRIENDLY_NAME + ": " + cert.FriendlyName);
                    Log(Level.Debug, Resources.EFFECTIVE_DATE + ": " + cert.GetEffectiveDateString());
                    Log(Level.Debug, Resources.EXPIRATION_DATE + ": " + cert.GetExpirationDateString());
                }

                resultModel.Model = new X509Certificate2Model(cert, fileName);
                // NotBefore and NotAfter on X509Certificate2 are local times, so they are compared
                // with local DateTime.Now.
                var today = DateTime.Now;
                // A certificate that is not yet valid is a warning, not an error, and the expiry
                // checks are skipped.
                if (today < cert.NotBefore)
                {
                    resultModel.State = ResultState.Warning;
                    resultModel.Exception = new MonitorException(string.Format(Resources.CERTIFICATE_MONITOR_NOT_VALID_UNTIL, cert.NotBefore));
                    Log(Level.Error, resultModel.Message, itemModel);
                }
                else
                {
                    // With 10.7 days left and Days set to 30, TotalDays 10.7 ≤ 30 gives a warning
                    // showing 10, because the cast truncates. With 45 days left only a message is
                    // set. A negative span means the certificate has already expired and gives an
                    // error.
                    var ts = new TimeSpan(cert.NotAfter.Ticks - today.Ticks);
                    if (ts.Ticks < 0)
                    {
                        var kvps = new Dictionary<string, object> { { Resources.DATE, cert.NotAfter.ToShortDateString() } }.ToLine();
                        resultModel.Exception = new MonitorException(Resources.CERTIFICATE_MONITOR_EXPIRED_ON + "  " + kvps);
                        resultModel.State = ResultState.Error;
                        Log(Level.Critical, resultModel.Exception.Message, itemModel);
                    }
                    else if (ts.TotalDays <= _model.Days)
                    {
                        var kvps = new Dictionary<string, object> { { Resources.DAYS, (int)ts.TotalDays }, { Resources.DATE, cert.NotAfter.ToShortDateString() } }.ToLine();
                        resultModel.Exception = new MonitorException(Resources.CERTIFICATE_MONITOR_EXPIRES_IN + "  " + kvps);
                        resultModel.State = ResultState.Warning;
                        Log(Level.Error, resultModel.Exception.Message, itemModel);
                    }
                    else
                        resultModel.Message = Resources.CERTIFICATE_MONITOR_EXPIRES_ON + ": " + cert.NotAfter.ToShortDateString();
                }
            }
        }
    }
}
