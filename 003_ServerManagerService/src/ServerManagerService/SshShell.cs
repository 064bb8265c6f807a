/*
 * Opens an SSH shell on a host with the host's SFTP credentials and forwards the shell's output,
 * with terminal escape sequences removed, through OnResponseReceived. Connect authenticates, opens
 * a shell stream with echo off and starts ReadAsyncEx in the background, which polls the stream
 * until the shared cancellation source is cancelled. WriteLine sends commands into that stream and
 * does nothing before Connect. Dispose cancels the reader and releases the client and the stream.
 */
using ServerManagerLibrary;
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using XPlatformShared;
using System.Text.RegularExpressions;
using System.Threading;

namespace ServerManagerService
{
	public static class ShellStreamExtensions
	{
		/// <summary>
		/// Polls every 200 ms while no data is available. The timeout counts from the last
		/// delivered output, not from the start: with a 5 s timeout and output at 3 s, reading
		/// stops at about 8 s. A null timeout means reading runs until cancellation.
		/// </summary>
		public static async Task ReadAsyncEx(this ShellStream stream, bool removeLineFeeds, Action<string> results, TimeSpan? timeout, CancellationTokenSource cts)
		{
			var startDT = DateTime.Now;

			while (!cts.IsCancellationRequested)
			{
				if (timeout.HasValue)
				{
					var diff = DateTime.Now - startDT;

					if (diff > timeout)
						return;
				}

				if (stream != null && stream.DataAvailable)
				{
					var resp = stream.Read();

					if (resp != null)
					{
						if (removeLineFeeds)
						{
							// Splits on CRLF or a lone CR and drops empty pieces, so each
							// delivered string is at most one line.
							var lines = resp.Split(new string[] { "\r\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);

							foreach (var line in lines)
							{
								if (!string.IsNullOrEmpty(line))
								{
									// The bell character is treated as a line break, so text on
									// either side of it is delivered separately.
									var segs = line.Replace((char) 0x07, '\r').Split('\r');

									foreach (var seg in segs)
									{
										var output = ParseResponse(seg);

										if (!string.IsNullOrEmpty(output))
										{
											results.Invoke(output);

											startDT = DateTime.Now;
										}
									}
								}
							}
						}
						else
						{
							// Here the bell also becomes CR, but the chunk is not split and is
							// delivered as one string.
							resp = resp.Replace((char) 0x07, '\r');

							resp = ParseResponse(resp);

							if (!string.IsNullOrEmpty(resp))
							{
								results.Invoke(resp);

								startDT = DateTime.Now;
							}
						}
					}
					else
					{
						await Task.Delay(200);
					}
				}
				else
				{
					await Task.Delay(200);
				}
			}
		}

		/// <summary>
		/// CSI sequences are removed, while the title-setting OSC start and the ESC ( B charset
		/// switch become spaces.
		/// </summary>
		private static string ParseResponse(string response)
		{
			response = response.Replace((char) 0x07, '\r');

			if (AnsiStart.IsMatch(response))
				response = AnsiStart.Replace(response, "");

			if (AnsiEnd.IsMatch(response))
				response = AnsiEnd.Replace(response, " ");

			if (Ansi1.IsMatch(response))
				response = Ansi1.Replace(response, " ");

			return response;
		}

		/// <summary>
		/// Matches ESC [ followed by any characters outside @ to ~ and ending with one character in
		/// that range.
		/// </summary>
		public static Regex AnsiStart = new Regex(@"\x1B\[[^@-~]*[@-~]");
		public static Regex AnsiEnd = new Regex(@"\x1B\]0;");
		public static Regex Ansi1 = new Regex(@"\x1B\(B");
	}

	public class SshShell : IDisposable
	{
		SshClient client;
		ShellStream stream;
		readonly ISenderLogger logger;
		readonly object session;
		readonly uint subscriptionId;
		/// <summary>
		/// The reader and Dispose share this source. It is never replaced, so once Dispose cancels
		/// it, a later Connect starts a reader that exits at once.
		/// </summary>
		readonly CancellationTokenSource cts = new CancellationTokenSource();

		public delegate void SshResponseReceived(object session, uint hostId, string entry);
		public event SshResponseReceived OnResponseReceived;

		public bool IsConnected { get; private set; }

		public HostModel HostModel { get; private set; }
		public TemplateModel TemplateModel { get; private set; }

		// constructor
		public SshShell(object session, uint subscriptionId, HostModel h, TemplateModel t, ISenderLogger logger)
		{
			this.session = session;
			this.subscriptionId = subscriptionId;
			HostModel = h;
			TemplateModel = t;
			this.logger = logger;
		}

		/// <summary>
		/// Errors while releasing are swallowed, so Dispose never throws.
		/// </summary>
		public void Dispose()
		{
			try
			{
				cts.Cancel();
				client?.Dispose();
				client = null;
				stream?.Dispose();
				stream = null;
				IsConnected = false;
			}
			catch (Exception)
			{
			}
		}

		public void Connect()
		{
			Log(Level.Information, Resources.CONNECTING.AppendKvp(Resources.HOST, HostModel));

			var sshModel = TemplateModel.TypeModel as SshMonitorModel;

			// Only SSH monitor templates carry the terminal settings needed below.
			if (sshModel == null)
				throw new KeyNotFoundException();

            var sftpModel = HostModel.SftpClientModel;

            // Setup Credentials and Server Information
            var authMethods = new List<AuthenticationMethod>();

            var password = new PasswordAuthenticationMethod(sftpModel.User, sftpModel.Pswd);
            authMethods.Add(password);

            // Answers every keyboard-interactive prompt with the same password, for servers that
            // refuse plain password authentication.
            var keyboardInteractive = new KeyboardInteractiveAuthenticationMethod(sftpModel.User);
            keyboardInteractive.AuthenticationPrompt += (_sender, a) =>
            {
                foreach (var p in a.Prompts)
                {
                    p.Response = sftpModel.Pswd;
                }
            };
            authMethods.Add(keyboardInteractive);

            var connectionInfo = new ConnectionInfo(HostModel.Name, (int) HostModel.SftpClientModel.Port, sftpModel.User, authMethods.ToArray());

            client = new SshClient(connectionInfo);
            client.Connect();


            var termkvp = new Dictionary<TerminalModes, uint>();
            // Echo is turned off so commands sent with WriteLine are not repeated back in the
            // output.
            termkvp.Add(TerminalModes.ECHO, 0);

            stream = client.CreateShellStream(sshModel.TerminalName, sshModel.Columns, sshModel.Rows, sshModel.Width, sshModel.Height, sshModel.BufferSize, termkvp);

            IsConnected = true;

            Log(Level.Information, Resources.CONNECTED.AppendKvp(Resources.HOST, HostModel));

            // The reader is not awaited and has no timeout, so Connect returns at once. Chunks
            // arrive whole, with removeLineFeeds false, tagged with the session and subscription
            // id.
            stream.ReadAsyncEx(false, i => { OnResponseReceived?.Invoke(session, subscriptionId, i); }, null, cts).FireAndForget();
        }

		public void WriteLine(string value)
		{
			stream?.WriteLine(value);
		}

		void Log(Level level, string message)
		{
			logger.Log(session, level, $"{GetType()} - {message}");
		}
	}
}
