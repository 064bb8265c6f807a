using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MailKit;
using MailKit.Security;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Base of the mail server monitors (SMTP, IMAP, POP3): connects to the host's server on the
    /// template's port, over TLS from the start when the template says so, signs in when it names
    /// a user, lets the subclass do its part and disconnects. OK with the response time; critical
    /// when the server cannot be reached, refuses the sign-in or fails a command.
    /// </summary>
    public abstract class BaseMailServerMonitor : BaseFunctionMonitor
    {
        protected BaseMailServerMonitorModel mailModel;

        protected BaseMailServerMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
        }

        protected override void Initialize(bool controlThread)
        {
            base.Initialize(controlThread);
            mailModel = (BaseMailServerMonitorModel)Template.TypeModel;
        }

        /// <summary>A client of the monitor's protocol.</summary>
        protected abstract MailService CreateClient();

        /// <summary>What the monitor does once connected and signed in.</summary>
        protected virtual Task OnConnectedAsync(MailService client)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Connects the client and signs in when a user is given (an empty password is sent as
        /// empty).
        /// </summary>
        protected async Task ConnectAsync(MailService client, string host, int port, bool useSsl, string userName, string pswd, int timeout)
        {
            client.Timeout = timeout;
            Log(Level.Debug, Resources.CONNECTING.AppendKvp(Resources.HOST, host).AppendKvp(Resources.PORT, port));
            await client.ConnectAsync(host, port, useSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None, cts.Token);
            if (!string.IsNullOrEmpty(userName))
            {
                await client.AuthenticateAsync(userName, pswd ?? string.Empty, cts.Token);
            }
        }

        /// <summary>
        /// A failure of the server or of the way to it, as opposed to a failure of the monitor.
        /// </summary>
        protected static bool IsServerError(Exception e)
        {
            return e is SocketException || e is IOException || e is TimeoutException
                || e is MailKit.Security.AuthenticationException || e is System.Security.Authentication.AuthenticationException
                || e is SslHandshakeException || e is ProtocolException || e is CommandException;
        }

        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            var srm = new SResultModel(ResultType);
            var rm = (ResponseTimeResultModel)srm.ResultModel;
            var kvps = new Dictionary<string, object> { { Resources.HOST, Host.Name }, { Resources.PORT, mailModel.Port } };

            var sw = Stopwatch.StartNew();
            try
            {
                using (var client = CreateClient())
                {
                    await ConnectAsync(client, Host.Name, mailModel.Port, mailModel.UseSsl, mailModel.UserName, mailModel.Pswd, mailModel.Timeout);
                    await OnConnectedAsync(client);
                    await client.DisconnectAsync(true, cts.Token);
                }
                rm.ResponseTime = sw.ElapsedMilliseconds;
                kvps.Add(Resources.RESPONSE_TIME, rm.ResponseTime);
                rm.Message = Resources.STATUS.AppendKvps(kvps);
                rm.State = ResultState.OK;
            }
            catch (Exception e) when (IsServerError(e))
            {
                kvps.Add(Resources.ERROR, e.Message);
                rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                rm.State = ResultState.Critical;
            }
            Log(Level.Info, rm.DisplayMessage);
            rm.EndTime = DateTime.Now;
            return srm;
        }
    }
}
