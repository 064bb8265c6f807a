/*
 * Checks a host by running one command over SSH and turning what happens into a monitor result.
 * Initialize casts the template's settings once. ExecuteWithResult then builds the sign-in details
 * through CreateConnectionInfo, connects, runs the command and reads its exit status. Every
 * outcome carries the host, port and command in its message. The template's Timeout, read as
 * milliseconds, bounds both connecting and the command, and only socket, SSH and timeout errors
 * become a critical result; any other exception leaves the method.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Runs the template's command on the host over SSH, signed in with the host's SFTP settings
    /// (password, keyboard-interactive, and the key file when one is set): OK with the output when
    /// the command exits with 0; critical when it exits otherwise, times out or the host cannot be
    /// reached or refuses the sign-in.
    /// </summary>
    public class SshMonitor : BaseFunctionMonitor
    {
        /// <summary>
        /// Set by Initialize, so it stays null until Initialize has run.
        /// </summary>
        private SshMonitorModel typeModel;

        public SshMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
        }

        protected override void Initialize(bool controlThread)
        {
            base.Initialize(controlThread);
            typeModel = (SshMonitorModel)Template.TypeModel;
        }

        public override ResultTypes ResultType => ResultTypes.Ssh;

        private ConnectionInfo CreateConnectionInfo()
        {
            var sftpModel = Host.SftpClientModel;
            // A null password is sent here as an empty string.
            var methods = new List<AuthenticationMethod> { new PasswordAuthenticationMethod(sftpModel.User, sftpModel.Pswd ?? string.Empty) };
            var keyboardInteractive = new KeyboardInteractiveAuthenticationMethod(sftpModel.User);
            // Every prompt is answered with the password.
            keyboardInteractive.AuthenticationPrompt += (s, a) =>
            {
                foreach (var p in a.Prompts)
                {
                    p.Response = sftpModel.Pswd;
                }
            };
            methods.Add(keyboardInteractive);
            if (!string.IsNullOrEmpty(sftpModel.KeyFileName))
            {
                // The password doubles as the key passphrase.
                methods.Add(new PrivateKeyAuthenticationMethod(sftpModel.User, new PrivateKeyFile(sftpModel.KeyFileName, sftpModel.Pswd)));
            }
            // Host.Name is the address that is connected to, and Port is cast to int as
            // ConnectionInfo takes it.
            return new ConnectionInfo(Host.Name, (int)sftpModel.Port, sftpModel.User, methods.ToArray())
            {
                Timeout = TimeSpan.FromMilliseconds(typeModel.Timeout),
            };
        }

        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            var srm = new SResultModel(ResultType);
            var rm = (SshMonitorResultModel)srm.ResultModel;
            var kvps = new Dictionary<string, object> { { Resources.HOST, Host.Name }, { Resources.PORT, Host.SftpClientModel.Port }, { Resources.COMMAND, typeModel.Command } };

            try
            {
                using (var client = new SshClient(CreateConnectionInfo()))
                {
                    // Connect blocks, so it runs on a pool thread; the token only keeps it from
                    // starting when the monitor is already cancelled and does not cut short a
                    // connect under way.
                    await Task.Run(() => client.Connect(), cts.Token);
                    using (var command = client.CreateCommand(typeModel.Command))
                    {
                        command.CommandTimeout = TimeSpan.FromMilliseconds(typeModel.Timeout);
                        // Execute blocks until the command ends and returns its standard output; a
                        // command that outlasts CommandTimeout throws, and the catch below turns
                        // that into a critical result.
                        rm.Output = await Task.Run(() => command.Execute(), cts.Token);
                        rm.ExitStatus = command.ExitStatus;
                        kvps.Add(Resources.EXIT_CODE, rm.ExitStatus);
                        if (rm.ExitStatus == 0)
                        {
                            kvps.Add(Resources.OUTPUT, rm.Output?.Trim());
                            rm.Message = Resources.STATUS.AppendKvps(kvps);
                            rm.State = ResultState.OK;
                        }
                        else
                        {
                            // Standard error is preferred; when it is blank the trimmed output is
                            // reported instead, so a command that writes its failure to standard
                            // output still explains itself.
                            kvps.Add(Resources.ERROR, string.IsNullOrWhiteSpace(command.Error) ? rm.Output?.Trim() : command.Error.Trim());
                            rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                            rm.State = ResultState.Critical;
                        }
                    }
                    // Reached only when connecting and running succeeded; on an exception the
                    // using blocks still dispose the command and the client.
                    client.Disconnect();
                }
            }
            catch (Exception e) when (e is SocketException || e is SshException || e is TimeoutException)
            {
                // SshAuthenticationException, SshConnectionException and SshOperationTimeoutException
                // are SshExceptions.
                kvps.Add(Resources.ERROR, e.Message);
                rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                rm.State = ResultState.Critical;
            }
            // OK and critical results are both logged and stamped here; an exception outside the
            // filter above skips these steps.
            Log(Level.Info, rm.DisplayMessage);
            rm.EndTime = DateTime.Now;
            return srm;
        }
    }
}
