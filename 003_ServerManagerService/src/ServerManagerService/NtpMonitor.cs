/*
 * Sends one SNTP client request over UDP to the template's server and port, waits up to the
 * template's timeout for a reply of at least 48 bytes, and reads the leap indicator, mode, stratum
 * and the receive and transmit timestamps from it. The four times (t1 sent here, t2 received by
 * the server, t3 sent by the server, t4 received here) give the clock offset and the round-trip
 * delay. Initialize must run before ExecuteWithResult, since it sets the type model that supplies
 * the server, port and timeout. The static helpers read and write the packet fields in big-endian
 * order.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Asks the template's time server for the time with an SNTP client request: critical when it
    /// does not answer within the timeout or reports its clock as not synchronized; otherwise OK
    /// with its stratum and the offset of this machine's clock from it.
    /// </summary>
    public class NtpMonitor : BaseFunctionMonitor
    {
        /// <summary>NTP counts seconds from 1 January 1900 (UTC).</summary>
        private static readonly DateTime EPOCH = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Set by Initialize from the template; null until then.
        /// </summary>
        private NtpMonitorModel typeModel;

        public NtpMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
        }

        protected override void Initialize(bool controlThread)
        {
            base.Initialize(controlThread);
            typeModel = (NtpMonitorModel)Template.TypeModel;
        }

        public override ResultTypes ResultType => ResultTypes.Ntp;

        /// <summary>The leap indicator of a packet: its top two bits.</summary>
        public static _LeapIndicator GetLeapIndicator(byte[] packet)
        {
            // The byte is shifted right by six, so the result is always 0 to 3.
            return (_LeapIndicator)(packet[0] >> 6);
        }

        /// <summary>The association mode of a packet: its low three bits (1 to 5 are named).</summary>
        public static _Mode GetMode(byte[] packet)
        {
            // Values 0, 6 and 7 fall through to Unknown.
            switch (packet[0] & 0x07)
            {
                case 1: return _Mode.SymmetricActive;
                case 2: return _Mode.SymmetricPassive;
                case 3: return _Mode.Client;
                case 4: return _Mode.Server;
                case 5: return _Mode.Broadcast;
                default: return _Mode.Unknown;
            }
        }

        /// <summary>0 is unspecified, 1 a primary reference, 2 to 15 a secondary one.</summary>
        public static _Stratum GetStratum(byte stratum)
        {
            if (stratum == 0) return _Stratum.Unspecified;
            if (stratum == 1) return _Stratum.PrimaryReference;
            if (stratum <= 15) return _Stratum.SecondaryReference;
            // Stratum values 16 to 255.
            return _Stratum.Reserved;
        }

        /// <summary>The 64-bit timestamp at offset: seconds since 1900 and a binary fraction.</summary>
        public static DateTime ReadTimestamp(byte[] packet, int offset)
        {
            // Both halves are read big-endian, four bytes each. For example, seconds 1 with
            // fraction bytes 80 00 00 00 give 1000 + 0x80000000 * 1000 / 2^32 = 1500 ms after the
            // epoch. Any part below a millisecond is truncated.
            ulong seconds = 0, fraction = 0;
            for (var i = 0; i < 4; i++)
            {
                seconds = (seconds << 8) | packet[offset + i];
                fraction = (fraction << 8) | packet[offset + 4 + i];
            }
            var milliseconds = seconds * 1000 + fraction * 1000 / 0x100000000UL;
            return EPOCH.AddMilliseconds(milliseconds);
        }

        public static void WriteTimestamp(byte[] packet, int offset, DateTime time)
        {
            // The span is truncated to whole milliseconds, and the fraction scales the millisecond
            // remainder to 2^32 parts. For example, 250 ms gives 250 * 2^32 / 1000 = 0x40000000.
            // Bytes are written from the last to the first, so the output is big-endian.
            var milliseconds = (ulong)(time.ToUniversalTime() - EPOCH).TotalMilliseconds;
            var seconds = milliseconds / 1000;
            var fraction = milliseconds % 1000 * 0x100000000UL / 1000;
            for (var i = 3; i >= 0; i--)
            {
                packet[offset + i] = (byte)seconds;
                packet[offset + 4 + i] = (byte)fraction;
                seconds >>= 8;
                fraction >>= 8;
            }
        }

        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            // The result type selects the result model, which is then cast to the NTP one.
            var srm = new SResultModel(ResultType);
            var rm = (NtpMonitorResultModel)srm.ResultModel;
            var kvps = new Dictionary<string, object> { { Resources.SERVER, typeModel.NtpServer }, { Resources.PORT, typeModel.Port } };

            // Version 3, client mode; the transmit timestamp is echoed back as the originate one.
            var request = new byte[48];
            request[0] = (0 << 6) | (3 << 3) | 3;

            using (var client = new UdpClient())
            {
                try
                {
                    // For UDP this only fixes the remote end. A host name that does not resolve
                    // throws SocketException, which the catch below turns into Critical.
                    client.Connect(typeModel.NtpServer, typeModel.Port);
                    // t1 is taken after the name lookup, so the lookup time stays out of the round
                    // trip.
                    var t1 = DateTime.UtcNow;
                    WriteTimestamp(request, 40, t1);
                    await client.SendAsync(request, request.Length);
                    var receive = client.ReceiveAsync();
                    // Whichever task finishes first decides. If the delay wins because cts was
                    // cancelled, ThrowIfCancellationRequested raises OperationCanceledException.
                    // The catch filter does not take that exception, so it leaves this method.
                    // Otherwise the timeout becomes Critical.
                    if (await Task.WhenAny(receive, Task.Delay(typeModel.Timeout, cts.Token)) != receive)
                    {
                        cts.Token.ThrowIfCancellationRequested();
                        throw new TimeoutException(Resources.TIMEOUT);
                    }
                    var packet = (await receive).Buffer;
                    var t4 = DateTime.UtcNow;
                    // A short reply is reported through TimeoutException so that it lands in the
                    // same catch and yields Critical.
                    if (packet.Length < 48)
                    {
                        throw new TimeoutException(Resources.NTP_INVALID_RESPONSE);
                    }

                    var leapIndicator = GetLeapIndicator(packet);
                    var mode = GetMode(packet);
                    var stratum = GetStratum(packet[1]);
                    var t2 = ReadTimestamp(packet, 32);
                    var t3 = ReadTimestamp(packet, 40);
                    rm.Stratum = packet[1];
                    rm.ServerTime = t3.ToLocalTime();
                    // For example, t1 = 0, t2 = 110, t3 = 112 and t4 = 20 ms give an offset of
                    // (110 + 92) / 2 = 101 ms, with the server ahead of this clock, and a delay of
                    // 20 − 2 = 18 ms.
                    rm.Offset = ((t2 - t1) + (t3 - t4)).TotalMilliseconds / 2;
                    rm.RoundTripDelay = ((t4 - t1) - (t3 - t2)).TotalMilliseconds;
                    kvps.Add(Resources.LEAP_INDICATOR, leapIndicator);
                    kvps.Add(Resources.MODE, mode);
                    kvps.Add(Resources.STRATUM, $"{rm.Stratum} ({stratum})");
                    kvps.Add(Resources.OFFSET, $"{rm.Offset:0.###} ms");
                    kvps.Add(Resources.ROUND_TRIP_TIME, $"{rm.RoundTripDelay:0.###} ms");

                    // An alarm, or stratum 0 (a kiss-of-death answer), means the server has no
                    // synchronized time to give.
                    if (leapIndicator == _LeapIndicator.Alarm || stratum == _Stratum.Unspecified)
                    {
                        kvps.Add(Resources.ERROR, Resources.NTP_CLOCK_NOT_SYNCHRONIZED);
                        rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                        rm.State = ResultState.Critical;
                    }
                    else
                    {
                        rm.Message = Resources.STATUS.AppendKvps(kvps);
                        rm.State = ResultState.OK;
                    }
                }
                catch (Exception e) when (e is SocketException || e is TimeoutException)
                {
                    kvps.Add(Resources.ERROR, e.Message);
                    rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                    rm.State = ResultState.Critical;
                }
            }
            // The result is logged whatever its state, and EndTime is stamped in local time.
            Log(Level.Info, rm.DisplayMessage);
            rm.EndTime = DateTime.Now;
            return srm;
        }
    }
}
