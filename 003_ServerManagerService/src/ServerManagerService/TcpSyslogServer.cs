/*
 * Receives syslog over TCP. Bind opens the listener and starts AcceptAsync, which hands each
 * accepted connection to its own ReadAsync loop. ReadAsync adds bytes to a buffer for that
 * connection and lets TakeMessages cut whole messages off its front, so a message split across
 * reads is still delivered whole. The clients list, guarded by a lock, is shared by the read loops
 * and SignalStop so that stopping can close every open connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Receives syslog messages over TCP (RFC 6587) on TcpBindAddress (all addresses when empty)
    /// and TcpPort: octet-counted frames ("LEN SP MSG") or messages ended by TcpMessageDelimiter.
    /// A connection silent for TcpIdleTimeout seconds is closed. It listens as soon as it is made.
    /// </summary>
    public class TcpSyslogServer : BaseSyslogServer
    {
        private TcpListener listener;
        /// <summary>
        /// Connections still open; each access locks the list because accepting, reading and
        /// stopping run on different threads.
        /// </summary>
        private readonly List<TcpClient> clients = new List<TcpClient>();

        public TcpSyslogServer(SyslogServerModel model) : base(model, "TCP")
        {
            Bind();
        }

        public override void Bind()
        {
            // The enabled flag is recorded even when TCP is off, so a disabled server shows as
            // such and no listener is made.
            stats.IsEnabled = Model.TcpEnabled;
            if (!Model.TcpEnabled)
                return;

            try
            {
                var address = string.IsNullOrEmpty(Model.TcpBindAddress) ? IPAddress.Any : IPAddress.Parse(Model.TcpBindAddress);
                // A bind address that does not parse or a port already in use throws here; the
                // catch below records the error and leaves the server not running.
                var l = new TcpListener(address, Model.TcpPort);
                l.Start();
                // The field is set only after the listener has started, so a failed start leaves
                // it unassigned.
                listener = l;
                // A fresh completion source for each bind, completed in the finally block when
                // this bind's accept loop ends.
                stopped = new TaskCompletionSource<bool>();
                Start();
                AcceptAsync(l).FireAndForget(null);
                stats.IsRunning = true;
                stats.LastErrorMessage = null;
                Log(Level.INFO, $"{Resources.STARTED}  {Resources.BIND_ADDRESS}: {Model.TcpBindAddress}  {Resources.PORT}: {Model.TcpPort}");
            }
            catch (Exception ex)
            {
                stats.IsRunning = false;
                stats.LastErrorMessage = ex.Message;
                Log(Level.ERROR, $"{Resources.SYSLOG_SERVER_START_ERROR}  {Resources.PORT}: {Model.TcpPort}  {Resources.ERROR}: {ex.Message}");
            }
        }

        private async Task AcceptAsync(TcpListener l)
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    var client = await l.AcceptTcpClientAsync();
                    lock (clients)
                        clients.Add(client);
                    ReadAsync(client).FireAndForget(null);
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException ex)
            {
                // A SocketException during a requested stop is expected and is not recorded as an
                // error.
                if (!cts.IsCancellationRequested)
                {
                    stats.LastErrorMessage = ex.Message;
                    Log(Level.ERROR, Resources.SYSLOG_SERVER_RECV_ERROR.AppendKvp(Resources.ERROR, ex.Message));
                }
            }
            finally
            {
                stats.IsRunning = false;
                stopped.TrySetResult(true);
            }
        }

        private async Task ReadAsync(TcpClient client)
        {
            // The remote end point is read before the loop because it can no longer be read once
            // the client is disposed.
            var endPoint = (IPEndPoint)client.Client.RemoteEndPoint;
            var pending = new List<byte>();
            var buffer = new byte[8192];
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    while (!cts.IsCancellationRequested)
                    {
                        var read = stream.ReadAsync(buffer, 0, buffer.Length, cts.Token);
                        // Each read races a delay of TcpIdleTimeout seconds, at least 1; when the
                        // delay wins, the loop ends and the connection is closed, and a
                        // TcpIdleTimeout of 0 gives 1 s.
                        var idle = Task.Delay(TimeSpan.FromSeconds(Math.Max(1, Model.TcpIdleTimeout)), cts.Token);
                        if (await Task.WhenAny(read, idle) != read)
                            break;
                        var count = await read;
                        if (count == 0)
                            break;
                        for (var i = 0; i < count; i++)
                            pending.Add(buffer[i]);
                        foreach (var message in TakeMessages(pending))
                            MessageReceived(endPoint, message);
                    }
                    // Bytes left without a delimiter or a complete frame are delivered as one last
                    // message when the loop ends.
                    if (pending.Count > 0)
                        MessageReceived(endPoint, Encoding.UTF8.GetString(pending.ToArray()));
                }
            }
            catch (OperationCanceledException) { }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                // Runs however the read loop ended, so a closed connection does not stay in the
                // list.
                lock (clients)
                    clients.Remove(client);
            }
        }

        /// <summary>
        /// The complete messages at the start of the bytes received so far; what is left stays.
        /// A frame starting with a digit is octet-counted, any other ends at the delimiter.
        /// </summary>
        private IEnumerable<string> TakeMessages(List<byte> pending)
        {
            var messages = new List<string>();
            while (pending.Count > 0)
            {
                if (pending[0] >= (byte)'0' && pending[0] <= (byte)'9')
                {
                    var space = pending.IndexOf((byte)' ');
                    // The space must sit at index 9 or below, so the length has at most nine
                    // digits; otherwise nothing more is taken from this buffer.
                    if (space < 0 || space > 9)
                        break;
                    var length = int.Parse(Encoding.ASCII.GetString(pending.GetRange(0, space).ToArray()));
                    // Example: "5 hello" needs 1 + 1 + 5 = 7 bytes; with only "5 hel" received,
                    // the frame stays pending.
                    if (pending.Count < space + 1 + length)
                        break;
                    messages.Add(Encoding.UTF8.GetString(pending.GetRange(space + 1, length).ToArray()));
                    pending.RemoveRange(0, space + 1 + length);
                }
                else
                {
                    var end = pending.IndexOf((byte)Model.TcpMessageDelimiter);
                    if (end < 0)
                        break;
                    messages.Add(Encoding.UTF8.GetString(pending.GetRange(0, end).ToArray()));
                    // The delimiter itself is dropped: with '\n', "<14>x\nrest" yields "<14>x" and
                    // leaves "rest".
                    pending.RemoveRange(0, end + 1);
                }
            }
            return messages;
        }

        public override void SignalStop()
        {
            base.SignalStop();
            // Taking the listener and setting the field to null first makes a second call skip the
            // shutdown steps.
            var l = listener;
            listener = null;
            if (l != null)
            {
                l.Stop();
                lock (clients)
                {
                    // Closing each client ends its pending read, and the held lock stops the read
                    // loops from removing clients while the list is walked.
                    foreach (var client in clients)
                        client.Close();
                }
                Log(Level.INFO, Resources.STOPPED);
            }
        }
    }
}
