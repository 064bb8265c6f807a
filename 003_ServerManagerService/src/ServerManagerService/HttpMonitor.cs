using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Requests the template's document from the host's web server: critical when the request
    /// fails or times out, when the server answers with an error code (unless the template ignores
    /// response codes), or when the page does not contain the text it must contain or contains the
    /// text it must not.
    /// </summary>
    public class HttpMonitor : BaseFunctionMonitor
    {
        private HttpMonitorModel typeModel;

        public HttpMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
        }

        protected override void Initialize(bool controlThread)
        {
            base.Initialize(controlThread);
            typeModel = (HttpMonitorModel)Template.TypeModel;
        }

        public override ResultTypes ResultType => ResultTypes.Http;

        /// <summary>
        /// The document's address, e.g. http://host:80/index.html.
        /// </summary>
        private string GetUrl()
        {
            var document = typeModel.Document ?? string.Empty;
            if (!document.StartsWith("/"))
            {
                document = "/" + document;
            }
            return $"{(typeModel.Https ? "https" : "http")}://{Host.Name}:{typeModel.Port}{document}";
        }

        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            var srm = new SResultModel(ResultType);
            var rm = (HttpMonitorResultModel)srm.ResultModel;
            var url = GetUrl();
            var kvps = new Dictionary<string, object> { { Resources.URL, url } };

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = typeModel.Timeout;
            request.ReadWriteTimeout = typeModel.Timeout;
            request.AllowAutoRedirect = true;
            if (!string.IsNullOrEmpty(typeModel.UserName))
            {
                request.Credentials = new NetworkCredential(typeModel.UserName, typeModel.Pswd);
            }
            if (typeModel.Https)
            {
                // Without validation any certificate is taken; with it, the certificate must match
                // the host and its chain must validate.
                if (typeModel.ValidateSslCertificate)
                {
                    request.ServerCertificateValidationCallback = new BaseTcpClient(true, (level, message) => Log(level, message)).ValidateServerCertificate;
                }
                else
                {
                    request.ServerCertificateValidationCallback = (s, certificate, chain, errors) => true;
                }
            }

            Log(Level.Debug, Resources.CONNECTING.AppendKvp(Resources.URL, url));
            var sw = Stopwatch.StartNew();
            HttpWebResponse response = null;
            try
            {
                try
                {
                    var responseTask = request.GetResponseAsync();
                    // The timeout of the request does not cover the asynchronous call, so it is
                    // enforced here; the pending request is aborted.
                    if (await Task.WhenAny(responseTask, Task.Delay(typeModel.Timeout, cts.Token)) != responseTask)
                    {
                        request.Abort();
                        cts.Token.ThrowIfCancellationRequested();
                        throw new WebException(Resources.TIMEOUT, WebExceptionStatus.Timeout);
                    }
                    response = (HttpWebResponse)await responseTask;
                }
                catch (WebException e) when (e.Response is HttpWebResponse)
                {
                    // An error code still has a response, whose code and page are checked below.
                    response = (HttpWebResponse)e.Response;
                }

                string content;
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    content = await reader.ReadToEndAsync();
                }
                rm.ResponseTime = sw.ElapsedMilliseconds;
                rm.StatusCode = (int)response.StatusCode;
                kvps.Add(Resources.STATUS_CODE, rm.StatusCode);
                kvps.Add(Resources.RESPONSE_TIME, rm.ResponseTime);

                string error = null;
                if (!typeModel.IgnoreHttpResponseCode && rm.StatusCode >= 400)
                {
                    error = response.StatusDescription;
                }
                else if (!string.IsNullOrEmpty(typeModel.Contains) && !IsMatch(content, typeModel.Contains))
                {
                    error = Resources.HTTP_CONTENT_NOT_FOUND.AppendKvp(Resources.TEXT, typeModel.Contains);
                }
                else if (!string.IsNullOrEmpty(typeModel.DoesNotContain) && IsMatch(content, typeModel.DoesNotContain))
                {
                    error = Resources.HTTP_CONTENT_FOUND.AppendKvp(Resources.TEXT, typeModel.DoesNotContain);
                }

                if (error == null)
                {
                    rm.Message = Resources.STATUS.AppendKvps(kvps);
                    rm.State = ResultState.OK;
                }
                else
                {
                    kvps.Add(Resources.ERROR, error);
                    rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                    rm.State = ResultState.Critical;
                }
            }
            catch (WebException e)
            {
                // No answer: refused, timed out, name not resolved or a failed TLS handshake.
                kvps.Add(Resources.ERROR, e.GetBaseException().Message);
                rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                rm.State = ResultState.Critical;
            }
            finally
            {
                response?.Dispose();
            }
            Log(Level.Info, rm.DisplayMessage);
            rm.EndTime = DateTime.Now;
            return srm;
        }

        /// <summary>
        /// Whether the page holds the text, or with UseRegEx matches the pattern, in the template's
        /// case sensitivity.
        /// </summary>
        private bool IsMatch(string content, string value)
        {
            if (typeModel.UseRegEx)
            {
                return Regex.IsMatch(content, value, typeModel.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
            }
            return content.IndexOf(value, typeModel.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
