/*
 * Measures FTP throughput by sending a local file to the host's server and back. ExecuteWithResult
 * opens a client from CreateClient and times the upload and the download separately.
 * GetBitsPerSecond turns each time into a rate, and after the remote copy is deleted both rates
 * are compared with the template's minimums. Both rates use the local file's size, and connecting
 * is not part of either timing. A temporary local file receives the download and is removed on
 * every exit from the try.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using FluentFTP;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Throughput of the host's FTP server: uploads the template's local file to its initial
    /// directory, downloads it back and deletes it, timing both ways. OK with both rates; warning
    /// when a rate is below its minimum; critical when the server cannot be reached, refuses the
    /// sign-in or fails a transfer.
    /// </summary>
    public class TRMonitor : BaseFunctionMonitor
    {
        /// <summary>
        /// Set by Initialize, so it stays null until Initialize has run.
        /// </summary>
        private TRMonitorModel typeModel;

        public TRMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
        }

        protected override void Initialize(bool controlThread)
        {
            base.Initialize(controlThread);
            typeModel = (TRMonitorModel)Template.TypeModel;
        }

        public override ResultTypes ResultType => ResultTypes.Throughput;

        private FtpClient CreateClient()
        {
            // Anonymous sign-in uses the user "anonymous" with "anonymous@" as password, and
            // UserName and Pswd are not used.
            var credentials = typeModel.Anonymous
                ? new NetworkCredential("anonymous", "anonymous@")
                : new NetworkCredential(typeModel.UserName, typeModel.Pswd);
            var client = new FtpClient(Host.Name, typeModel.Port, credentials);
            if (typeModel.EnableTLS)
            {
                client.EncryptionMode = FtpEncryptionMode.Explicit;
                client.ValidateCertificate += (control, e) =>
                {
                    // Acceptance is decided by BaseTcpClient.ValidateServerCertificate, whose
                    // messages are written through this monitor's Log.
                    e.Accept = new BaseTcpClient(true, (level, message) => Log(level, message)).ValidateServerCertificate(this, e.Certificate, e.Chain, e.PolicyErrors);
                };
            }
            return client;
        }

        /// <summary>Bits per second of a transfer of size bytes.</summary>
        private static double GetBitsPerSecond(long size, TimeSpan elapsed)
        {
            // The elapsed time is floored at 1 ms so an instant transfer cannot divide by zero;
            // 1,000,000 bytes in 2 s give 8,000,000 / 2 = 4,000,000 bits per second.
            return size * 8 / Math.Max(elapsed.TotalSeconds, 0.001);
        }

        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            var srm = new SResultModel(ResultType);
            var rm = (TRMonitorResultModel)srm.ResultModel;
            var kvps = new Dictionary<string, object> { { Resources.HOST, Host.Name }, { Resources.PORT, typeModel.Port }, { Resources.FILE, typeModel.FileName } };

            var size = new FileInfo(typeModel.FileName).Length;
            var directory = (typeModel.InitialDirectory ?? string.Empty).TrimEnd('/');
            // Trailing slashes are trimmed so one slash joins directory and name: "/pub/" with a
            // local "test.bin" gives "/pub/test.bin", and a null or empty directory gives
            // "/test.bin".
            var remotePath = $"{directory}/{Path.GetFileName(typeModel.FileName)}";
            // GetTempFileName creates an empty file, which is why the download below must be
            // allowed to overwrite an existing local file.
            var localCopy = Path.GetTempFileName();
            try
            {
                using (var client = CreateClient())
                {
                    await client.ConnectAsync(cts.Token);

                    var sw = Stopwatch.StartNew();
                    // The true argument lets FluentFTP create the remote directory when it is
                    // missing, and FtpVerify.None keeps any verification pass out of the timing.
                    await client.UploadFileAsync(typeModel.FileName, remotePath, FtpRemoteExists.Overwrite, true, FtpVerify.None, null, cts.Token);
                    rm.UploadBitsPerSecond = GetBitsPerSecond(size, sw.Elapsed);

                    sw.Restart();
                    await client.DownloadFileAsync(localCopy, remotePath, FtpLocalExists.Overwrite, FtpVerify.None, null, cts.Token);
                    rm.DownloadBitsPerSecond = GetBitsPerSecond(size, sw.Elapsed);

                    // A failed delete throws and makes the run critical even though both rates
                    // were already measured.
                    await client.DeleteFileAsync(remotePath, cts.Token);
                    await client.DisconnectAsync(cts.Token);
                }
                kvps.Add(Resources.UPLOAD_BITS_PER_SECOND, $"{rm.UploadBitsPerSecond:0}");
                kvps.Add(Resources.DOWNLOAD_BITS_PER_SECOND, $"{rm.DownloadBitsPerSecond:0}");

                // A minimum of 0 is not checked.
                if (typeModel.MinimumUploadBitsPerSecond > 0 && rm.UploadBitsPerSecond < typeModel.MinimumUploadBitsPerSecond)
                {
                    kvps.Add(Resources.THRESHOLD, $"{Resources.UPLOAD_BITS_PER_SECOND} < {typeModel.MinimumUploadBitsPerSecond}");
                    rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                    rm.State = ResultState.Warning;
                }
                else if (typeModel.MinimumDownloadBitsPerSecond > 0 && rm.DownloadBitsPerSecond < typeModel.MinimumDownloadBitsPerSecond)
                {
                    kvps.Add(Resources.THRESHOLD, $"{Resources.DOWNLOAD_BITS_PER_SECOND} < {typeModel.MinimumDownloadBitsPerSecond}");
                    rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                    rm.State = ResultState.Warning;
                }
                else
                {
                    rm.Message = Resources.STATUS.AppendKvps(kvps);
                    rm.State = ResultState.OK;
                }
            }
            catch (Exception e) when (e is SocketException || e is IOException || e is TimeoutException || e is FtpException
                || e is System.Security.Authentication.AuthenticationException)
            {
                kvps.Add(Resources.ERROR, e.InnerException?.Message ?? e.Message);
                rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                rm.State = ResultState.Critical;
            }
            finally
            {
                // Runs after success and after any failure alike, so the temporary copy does not
                // stay behind.
                File.Delete(localCopy);
            }
            Log(Level.Info, rm.DisplayMessage);
            rm.EndTime = DateTime.Now;
            return srm;
        }
    }
}
