/*
 * Frames and exchanges packets in both directions over one stream. A background reading thread
 * parses each 13-byte header and its payload. It hands requests to the thread pool, completes
 * waiting request tasks from responses and errors, and chains messages so they run one at a time.
 * Outgoing traffic goes through Serialize and Send, which build the whole packet in memory and
 * write it under a lock. Protocols are kept by id: InitializeProtocol registers the local end and
 * then asks the other end, through protocol 0 command 1, to create its own, which StartProtocol
 * does using GetProtocolConfiguration. BeginRead must have been called for any answer to arrive,
 * and Close does its work only once.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using XPlatformShared.Protocols;

namespace XPlatformShared
{
    /// <summary>
    /// One connection between a client and the object server, seen from either end. Both ends send packets:
    /// UInt16 protocol id, UInt16 command id, UInt32 request id, byte packet type, Int32 payload length, payload.
    /// A request is answered by a response or by an error (its message) with the same request id; a message
    /// (an event) gets no answer. Protocol 0 belongs to the session itself: its command 1 (payload: UInt16
    /// protocol id) asks the other end to start that protocol.
    /// </summary>
    public abstract class SessionBase
    {
        /// <summary>
        /// Protocol id 0 is reserved for the session's own commands; HandleRequest checks for it
        /// before looking up the registered protocols.
        /// </summary>
        public const ushort SESSION_PROTOCOL_ID = 0;

        public const ushort INITIALIZE_PROTOCOL = 1;

        /// <summary>
        /// Upper bound on a payload length read from the wire: 64 MiB, that is 67,108,864 bytes. A
        /// negative or larger value throws before anything is allocated, which ends the read loop
        /// and closes the session.
        /// </summary>
        private const int MAX_PAYLOAD_LENGTH = 64 * 1024 * 1024;

        /// <summary>
        /// Sent as a single header byte; a received value other than these four matches no case of
        /// the switch in ReadPackets, so that packet is dropped.
        /// </summary>
        protected enum PacketTypes : byte
        {
            Request = 0,
            Response = 1,
            Error = 2,
            Message = 3,
        }

        public Stream Stream { get; set; }

        /// <summary>The address of the other end.</summary>
        public string Address { get; protected set; }

        public Logger Logger { get; protected set; }

        /// <summary>
        /// Set at construction and updated for each received packet but not for sent ones, so it
        /// measures how long since the other end last sent anything.
        /// </summary>
        public DateTime LastActivityAt { get; private set; } = DateTime.Now;

        /// <summary>
        /// Set only by Close, under the lock on pendingRequests; the read loop, RequestAsync and
        /// HandleRequest check it.
        /// </summary>
        public bool IsClosed { get; private set; }

        /// <summary>The protocol that signed this session in; null until a sign-in succeeds.</summary>
        public AuthenticationProtocolBase AuthenticationProtocol { get; set; }

        public string UserName
        {
            get { return AuthenticationProtocol?.UserName; }
        }

        /// <summary>
        /// Written by StartProtocol on thread-pool threads and by InitializeProtocol, and read from
        /// the reading thread, hence the concurrent dictionary.
        /// </summary>
        protected readonly ConcurrentDictionary<ushort, ProtocolBase> protocols = new ConcurrentDictionary<ushort, ProtocolBase>();

        /// <summary>
        /// Keyed by request id. ReadPackets removes and completes an entry when its answer arrives,
        /// RequestAsync removes its own entry in finally, and Close fails whatever is left.
        /// </summary>
        private readonly ConcurrentDictionary<uint, TaskCompletionSource<byte[]>> pendingRequests = new ConcurrentDictionary<uint, TaskCompletionSource<byte[]>>();

        /// <summary>
        /// Guards the stream so that packets written by concurrent Send calls never interleave
        /// their bytes.
        /// </summary>
        private readonly object writeLock = new object();

        /// <summary>
        /// Incremented atomically, so the first request gets id 1. Past int.MaxValue it becomes
        /// int.MinValue, which casts to 2147483648, so ids keep counting up as uint.
        /// </summary>
        private int lastRequestId;

        /// <summary>Messages are handled one after the other, in the order they came, off the reading thread.</summary>
        private Task messages = Task.FromResult(true);

        protected SessionBase(Stream stream, string address, Logger logger)
        {
            Stream = stream;
            Address = address;
            Logger = logger;
        }

        /// <summary>
        /// Returns null instead of throwing for an unknown id. ReadPackets then drops the message,
        /// and HandleRequest answers with an error.
        /// </summary>
        public ProtocolBase GetProtocol(ushort protocolId)
        {
            return protocols.TryGetValue(protocolId, out ProtocolBase protocol) ? protocol : null;
        }

        public virtual void Log(Level level, string message)
        {
            Logger?.Log(level, $"Session {Address} - {message}");
        }

        /// <summary>Starts the thread that reads the packets of the other end until the connection closes.</summary>
        public void BeginRead()
        {
            // A background thread, so an open session does not keep the process alive.
            Thread thread = new Thread(ReadPackets) { IsBackground = true, Name = "XPSESSION" };
            thread.Start();
        }

        private void ReadPackets()
        {
            try
            {
                BinaryReader br = new BinaryReader(Stream);
                while (!IsClosed)
                {
                    // The field order and sizes must match Send: 2 + 2 + 4 + 1 + 4 = 13 header
                    // bytes.
                    ushort protocolId = br.ReadUInt16();
                    ushort commandId = br.ReadUInt16();
                    uint requestId = br.ReadUInt32();
                    PacketTypes type = (PacketTypes)br.ReadByte();
                    int length = br.ReadInt32();
                    // Checked before ReadBytes so that a corrupt length cannot cause a huge
                    // allocation.
                    if (length < 0 || length > MAX_PAYLOAD_LENGTH)
                    {
                        throw new InvalidDataException($"Invalid packet length {length}.");
                    }
                    byte[] payload = br.ReadBytes(length);
                    // ReadBytes returns fewer bytes at end of stream instead of throwing. A short
                    // payload means the connection ended mid-packet, so it is turned into the
                    // quiet EndOfStreamException exit.
                    if (payload.Length != length)
                    {
                        throw new EndOfStreamException();
                    }

                    LastActivityAt = DateTime.Now;
                    if (Logger != null && Logger.LogPackets)
                    {
                        Log(Level.Debug, $"Received {type}  Protocol: {protocolId}  Command: {commandId}  Request: {requestId}  Length: {length}");
                    }

                    switch (type)
                    {
                        case PacketTypes.Request:
                            // Each request runs on the thread pool so the loop keeps reading; a
                            // handler that itself waits on a Request needs that answer read here.
                            Task.Run(() => HandleRequest(protocolId, commandId, requestId, payload));
                            break;
                        case PacketTypes.Response:
                        case PacketTypes.Error:
                            // An answer whose id is no longer pending, because it was cancelled or
                            // already removed, is discarded.
                            if (pendingRequests.TryRemove(requestId, out TaskCompletionSource<byte[]> tcs))
                            {
                                if (type == PacketTypes.Response)
                                {
                                    tcs.TrySetResult(payload);
                                }
                                else
                                {
                                    // The error payload is the single string HandleRequest writes;
                                    // it becomes the message of the exception the waiting Request
                                    // or RequestAsync throws.
                                    tcs.TrySetException(new Exception(new BinaryReader(new MemoryStream(payload)).ReadString()));
                                }
                            }
                            break;
                        case PacketTypes.Message:
                            ProtocolBase protocol = GetProtocol(protocolId);
                            if (protocol != null)
                            {
                                // Chaining each handler onto the previous task runs messages one
                                // at a time in arrival order. ContinueWith runs whether or not the
                                // previous task faulted.
                                messages = messages.ContinueWith(t => HandleMessage(protocol, commandId, payload));
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // End of stream and failures after Close are the normal ways the loop ends, so
                // only other errors are logged.
                if (!IsClosed && !(ex is EndOfStreamException))
                {
                    Log(Level.Debug, ex.Message);
                }
            }
            finally
            {
                // Any exit from the loop closes the session, which fails the pending requests.
                Close();
            }
        }

        private void HandleRequest(ushort protocolId, ushort commandId, uint requestId, byte[] payload)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    BinaryWriter bw = new BinaryWriter(ms);
                    BinaryReader br = new BinaryReader(new MemoryStream(payload));
                    // The session's own command starts the asked-for protocol and answers with an
                    // empty payload.
                    if (protocolId == SESSION_PROTOCOL_ID && commandId == INITIALIZE_PROTOCOL)
                    {
                        StartProtocol(br.ReadUInt16());
                    }
                    else
                    {
                        ProtocolBase protocol = GetProtocol(protocolId);
                        if (protocol == null)
                        {
                            throw new Exception($"Protocol {protocolId} is not initialized.");
                        }
                        // The handler reads the request from br and writes its answer to bw, which
                        // becomes the response payload.
                        protocol.OnRequest(commandId, br, bw);
                    }
                    bw.Flush();
                    // The response carries the same request id, which is how the other end's
                    // ReadPackets finds its pending entry.
                    Send(protocolId, commandId, requestId, PacketTypes.Response, ms.ToArray());
                }
            }
            catch (Exception ex)
            {
                // Unwraps reflection wrappers so the other end gets the handler's own message. For
                // example, an InvalidOperationException("x") thrown through a reflective call
                // arrives as "x".
                while (ex is TargetInvocationException && ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                // Once closed, nothing is sent, because Send would only fail.
                if (!IsClosed)
                {
                    Log(Level.Debug, $"Request failed.  Protocol: {protocolId}  Command: {commandId}  Error: {ex.Message}");
                    try
                    {
                        // The error payload is one string written with WriteString; the other end
                        // reads it with ReadString in ReadPackets.
                        Send(protocolId, commandId, requestId, PacketTypes.Error, Serialize(bw => bw.WriteString(ex.Message)));
                    }
                    catch (Exception)
                    {
                        // The connection is gone; Send has closed the session.
                    }
                }
            }
        }

        private void HandleMessage(ProtocolBase protocol, ushort commandId, byte[] payload)
        {
            try
            {
                protocol.OnMessage(commandId, new BinaryReader(new MemoryStream(payload)));
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed so later messages in the chain still run.
                Log(Level.Error, ex.Message);
            }
        }

        /// <summary>The configuration of a protocol the other end may start; null when it may not.</summary>
        protected virtual ProtocolConfiguration GetProtocolConfiguration(ushort protocolId)
        {
            // By default the other end may start no protocol; subclasses override this to allow
            // some.
            return null;
        }

        /// <summary>Starts this end of a protocol the other end asked for (server end).</summary>
        private void StartProtocol(ushort protocolId)
        {
            // A repeated start for the same id keeps the existing instance and is answered as a
            // success.
            if (protocols.ContainsKey(protocolId))
            {
                return;
            }
            ProtocolConfiguration configuration = GetProtocolConfiguration(protocolId);
            if (configuration == null || configuration.ProtocolType == null)
            {
                throw new Exception($"Protocol {protocolId} is not supported.");
            }
            // ProtocolType needs a public parameterless constructor for Activator.CreateInstance.
            ProtocolBase protocol = (ProtocolBase)Activator.CreateInstance(configuration.ProtocolType);
            protocol.Initialize(this, configuration);
            // Registered only after Initialize succeeds. If Initialize throws, no entry is left
            // and the request is answered with an error.
            protocols[protocolId] = protocol;
            Log(Level.Debug, $"Protocol {protocolId} initialized.");
        }

        /// <summary>
        /// Starts a protocol at this end and asks the other end to start its end (client end). Returns this
        /// end's protocol object.
        /// </summary>
        protected ProtocolBase InitializeProtocol(ProtocolConfiguration configuration)
        {
            // Registered before asking the other end, so messages or requests that end sends for
            // this protocol right after starting it find it.
            ProtocolBase protocol = (ProtocolBase)Activator.CreateInstance(configuration.ProtocolType);
            protocol.Initialize(this, configuration);
            protocols[configuration.Id] = protocol;
            try
            {
                // Blocks until the other end answers; an error answer, such as an unsupported
                // protocol, throws.
                Request(SESSION_PROTOCOL_ID, INITIALIZE_PROTOCOL, bw => bw.Write(configuration.Id));
            }
            catch (Exception)
            {
                // Removes the registration so a failed start leaves no half-started protocol
                // behind.
                protocols.TryRemove(configuration.Id, out protocol);
                throw;
            }
            // Called only after both ends exist.
            protocol.OnInitialized();
            return protocol;
        }

        /// <summary>Sends a request and waits for its answer; an error answer throws with the other end's message.</summary>
        public async Task<BinaryReader> RequestAsync(ushort protocolId, ushort commandId, Action<BinaryWriter> write, CancellationToken cancellationToken = default(CancellationToken))
        {
            // RunContinuationsAsynchronously keeps the awaiting code off the reading thread that
            // calls TrySetResult. Otherwise the continuation could run there and stall packet
            // reading.
            TaskCompletionSource<byte[]> tcs = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            uint requestId = (uint)Interlocked.Increment(ref lastRequestId);
            // Registered before sending, so a response that arrives at once finds its entry.
            pendingRequests[requestId] = tcs;
            try
            {
                // Checked after registering: a Close that already ran would not have failed this
                // new entry, so throw here instead.
                if (IsClosed)
                {
                    throw new IOException("The connection is closed.");
                }
                // If writing fails, Send closes the session and throws IOException.
                Send(protocolId, commandId, requestId, PacketTypes.Request, Serialize(write));
                // Cancellation completes the task as cancelled, so the await throws. Disposing the
                // registration detaches it once the request is answered.
                using (cancellationToken.Register(() => tcs.TrySetCanceled()))
                {
                    return new BinaryReader(new MemoryStream(await tcs.Task.ConfigureAwait(false)));
                }
            }
            finally
            {
                // Runs for every outcome (answered, failed or cancelled). ReadPackets may already
                // have removed the entry.
                pendingRequests.TryRemove(requestId, out tcs);
            }
        }

        public BinaryReader Request(ushort protocolId, ushort commandId, Action<BinaryWriter> write)
        {
            // Blocks the caller until the answer arrives; GetResult rethrows the original
            // exception rather than an AggregateException.
            return RequestAsync(protocolId, commandId, write).GetAwaiter().GetResult();
        }

        /// <summary>Sends a message (an event), which the other end does not answer.</summary>
        public void SendMessage(ushort protocolId, ushort commandId, Action<BinaryWriter> write)
        {
            // Request id 0 is used because the other end never answers a message.
            Send(protocolId, commandId, 0, PacketTypes.Message, Serialize(write));
        }

        private static byte[] Serialize(Action<BinaryWriter> write)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryWriter bw = new BinaryWriter(ms);
                // A null write gives an empty payload.
                write?.Invoke(bw);
                bw.Flush();
                return ms.ToArray();
            }
        }

        private void Send(ushort protocolId, ushort commandId, uint requestId, PacketTypes type, byte[] payload)
        {
            // Sized to 13 header bytes plus the payload, so the buffer never grows.
            using (MemoryStream ms = new MemoryStream(13 + payload.Length))
            {
                BinaryWriter bw = new BinaryWriter(ms);
                bw.Write(protocolId);
                bw.Write(commandId);
                bw.Write(requestId);
                bw.Write((byte)type);
                bw.Write(payload.Length);
                bw.Write(payload);
                bw.Flush();
                try
                {
                    // The whole packet goes out in one write under the lock.
                    lock (writeLock)
                    {
                        ms.WriteTo(Stream);
                        Stream.Flush();
                    }
                }
                catch (Exception)
                {
                    // Any write failure closes the session and reaches the caller as an
                    // IOException.
                    Close();
                    throw new IOException("The connection is closed.");
                }
            }
            if (Logger != null && Logger.LogPackets)
            {
                Log(Level.Debug, $"Sent {type}  Protocol: {protocolId}  Command: {commandId}  Request: {requestId}  Length: {payload.Length}");
            }
        }

        /// <summary>Closes the connection: waiting requests fail and every protocol is told.</summary>
        public virtual void Close()
        {
            // The lock makes the check and set atomic, so only the first of several concurrent
            // callers does the rest.
            lock (pendingRequests)
            {
                if (IsClosed)
                {
                    return;
                }
                IsClosed = true;
            }

            try
            {
                // Closing the stream makes the blocked read in ReadPackets throw, which ends the
                // reading thread.
                Stream?.Close();
            }
            catch (Exception)
            {
                // Already broken.
            }

            // Fails the requests still waiting; their RequestAsync calls then remove the entries
            // in finally.
            foreach (TaskCompletionSource<byte[]> tcs in pendingRequests.Values)
            {
                tcs.TrySetException(new IOException("The connection was closed."));
            }

            // Each protocol is told separately, so one failing OnClosed does not keep the others
            // from hearing.
            foreach (ProtocolBase protocol in protocols.Values)
            {
                try
                {
                    protocol.OnClosed();
                }
                catch (Exception ex)
                {
                    Log(Level.Error, ex.Message);
                }
            }
            Log(Level.Debug, "Closed.");
        }
    }
}
