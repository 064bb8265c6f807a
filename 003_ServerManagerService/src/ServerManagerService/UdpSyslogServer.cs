/*
 * Listens for syslog over UDP and hands each datagram's text, decoded as UTF-8, with its sender to
 * MessageReceived. Bind opens and binds the socket only when UDP is enabled, records running state
 * and errors in stats, and starts a long-running receive loop. SignalStop cancels through the base
 * class and closes the socket, which ends the blocking receive. Whatever ends the loop, it marks
 * the server not running and completes stopped.
 */
using System;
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
    /// Receives syslog messages over UDP (RFC 5426), one message per datagram, on UdpBindAddress
    /// (all addresses when empty) and UdpPort. It listens as soon as it is made.
    /// </summary>
    public class UdpSyslogServer : BaseSyslogServer
    {
        /// <summary>
        /// The bound socket; SignalStop clears it.
        /// </summary>
        private Socket socket;

        public UdpSyslogServer(SyslogServerModel model) : base(model, "UDP")
        {
            Bind();
        }

        public override void Bind()
        {
            // Stats show the enabled flag even when nothing is bound.
            stats.IsEnabled = Model.UdpEnabled;
            if (!Model.UdpEnabled)
                return;

            try
            {
                var address = string.IsNullOrEmpty(Model.UdpBindAddress) ? IPAddress.Any : IPAddress.Parse(Model.UdpBindAddress);
                var s = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                // A QueueSize above zero sets the receive buffer in bytes; otherwise the system
                // default stays.
                if (Model.QueueSize > 0)
                    s.ReceiveBufferSize = Model.QueueSize;
                s.Bind(new IPEndPoint(address, Model.UdpPort));
                socket = s;
                // A new completion source for each bind, completed when this bind's receive loop
                // exits.
                stopped = new TaskCompletionSource<bool>();
                Start();
                // LongRunning keeps the blocking ReceiveFrom loop off the usual pool threads.
                Task.Factory.StartNew(() => Receive(s), TaskCreationOptions.LongRunning);
                stats.IsRunning = true;
                stats.LastErrorMessage = null;
                Log(Level.INFO, $"{Resources.STARTED}  {Resources.BIND_ADDRESS}: {Model.UdpBindAddress}  {Resources.PORT}: {Model.UdpPort}");
            }
            catch (Exception ex)
            {
                // A bad address or a port in use ends here; no receive loop is started.
                stats.IsRunning = false;
                stats.LastErrorMessage = ex.Message;
                Log(Level.ERROR, $"{Resources.SYSLOG_SERVER_START_ERROR}  {Resources.PORT}: {Model.UdpPort}  {Resources.ERROR}: {ex.Message}");
            }
        }

        private void Receive(Socket s)
        {
            // 65536 bytes hold any UDP payload, so no datagram is cut short.
            var buffer = new byte[65536];
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    // The sender endpoint is reset before each receive and must match the socket's
                    // address family.
                    EndPoint from = new IPEndPoint(s.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                    int count;
                    try
                    {
                        count = s.ReceiveFrom(buffer, ref from);
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
                    {
                        // ConnectionReset, which Windows reports on UDP after an ICMP port
                        // unreachable, is skipped so the loop goes on.
                        continue;
                    }
                    MessageReceived((IPEndPoint)from, Encoding.UTF8.GetString(buffer, 0, count));
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException ex)
            {
                // Closing the socket on stop also throws here; the error is recorded only when no
                // stop was requested.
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

        public override void SignalStop()
        {
            base.SignalStop();
            // The field is cleared before closing, so a second call finds null and does nothing.
            var s = socket;
            socket = null;
            if (s != null)
            {
                s.Close();
                Log(Level.INFO, Resources.STOPPED);
            }
        }
    }
}
