using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Dat
{
    public class SyslogServerDat : BaseDat
    {
        private bool udpEnabled = true;
        private ushort udpPort = 514;
        private string udpBindAddress = "0.0.0.0";
        private bool tcpEnabled = false;
        private ushort tcpPort = 514;
        private string tcpBindAddress = "0.0.0.0";
        private ushort tcpIdleTimeout = 120;
        private TcpSyslogMessageDelimiters tcpMessageDelimiter = TcpSyslogMessageDelimiters.InverseChange;
        private bool saveAll = true;
        private uint defaultConsolidationCfgId = 0;
        private bool dnsLookup = true;
        /// <summary>
        /// Used as is when a file of version 2 or lower omits the queue size.
        /// </summary>
        private int queueSize = 4096;

        /// <summary>
        /// Stays as it is when a file of version 3 or lower omits it.
        /// </summary>
        private bool verbose = true;

        public SyslogServerDat()
            : this(null)
        {
        }

        public SyslogServerDat(string path)
        : base(
            "syslogserver.dat",
            path
        )
        {
        }

        /// <summary>
        /// These are instance fields, not constants, and are compared against the stored version
        /// below.
        /// </summary>
        private byte VERSION_1 = 1;
        private byte VERSION_2 = 2;
        private byte VERSION_3 = 3;
        private byte VERSION_4 = 4;

        protected override byte Version
        {
            get
            {
                return VERSION_4;
            }
        }

        public override DatFileTypes FileType
        {
            get
            {
                return DatFileTypes.SyslogServerDat;
            }
        }

        public bool UdpEnabled
        {
            get
            {
                return udpEnabled;
            }
        }

        public ushort UdpPort
        {
            get
            {
                return udpPort;
            }
        }

        public string UdpBindAddress
        {
            get
            {
                return udpBindAddress;
            }
        }

        public int QueueSize
        {
            get
            {
                return queueSize;
            }
        }

        public bool TcpEnabled
        {
            get
            {
                return tcpEnabled;
            }
        }

        public ushort TcpPort
        {
            get
            {
                return tcpPort;
            }
        }

        public string TcpBindAddress
        {
            get
            {
                return tcpBindAddress;
            }
        }

        public ushort TcpIdleTimeout
        {
            get
            {
                return tcpIdleTimeout;
            }
        }

        public TcpSyslogMessageDelimiters TcpMessageDelimiter
        {
            get
            {
                return tcpMessageDelimiter;
            }
        }

        public bool SaveAll
        {
            get
            {
                return saveAll;
            }
        }

        public uint DefaultConsolidationCfgId
        {
            get
            {
                return defaultConsolidationCfgId;
            }
        }

        public bool DnsLookup
        {
            get
            {
                return dnsLookup;
            }
        }

        public bool Verbose
        {
            get
            {
                return verbose;
            }
        }

        protected override void SerializeIn(BinaryReader br)
        {
            lock (synchObject)
            {
                udpEnabled = br.ReadBoolean();
                udpPort = br.ReadUInt16();
                udpBindAddress = br.ReadString();
                if (string.IsNullOrEmpty(udpBindAddress))
                {
                    udpBindAddress = "0.0.0.0";
                }
                tcpEnabled = br.ReadBoolean();
                tcpPort = br.ReadUInt16();
                tcpBindAddress = br.ReadString();
                if (string.IsNullOrEmpty(tcpBindAddress))
                {
                    tcpBindAddress = "0.0.0.0";
                }
                tcpIdleTimeout = br.ReadUInt16();
                // The delimiter is stored as a single byte and cast straight to the enum.
                tcpMessageDelimiter = (TcpSyslogMessageDelimiters)br.ReadByte();
                saveAll = br.ReadBoolean();

                // Every field up to here is present in all versions and must be read in this
                // order.
                defaultConsolidationCfgId = br.ReadUInt32();

                // Only version 1 files lack the DNS flag; they get true rather than any value left
                // from an earlier load.
                if (version > VERSION_1)
                {
                    dnsLookup = br.ReadBoolean();
                }
                else
                {
                    dnsLookup = true;
                }

                // Example: a version 2 file stops after the DNS flag, so queueSize and verbose
                // keep their current values, 4096 and true on a fresh instance.
                if (version > VERSION_2)
                {
                    queueSize = br.ReadInt32();
                }

                // Version 4, the current Version, is the first to store the verbose flag.
                if (version > VERSION_3)
                {
                    verbose = br.ReadBoolean();
                }

            }
        }
    }
}
