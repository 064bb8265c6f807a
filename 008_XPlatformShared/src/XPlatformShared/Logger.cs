using System;

namespace XPlatformShared
{
    public delegate void OnLogMessageDelegate(Level level, string message);

    /// <summary>
    /// The process-wide logger. A message goes to every OnLogMessage handler; FileLogger writes it to a file.
    /// </summary>
    public partial class Logger
    {
        protected static Logger instance;

        public static Logger Instance
        {
            get { return instance; }
        }

        public event OnLogMessageDelegate OnLogMessage;

        /// <summary>Debug messages are written only while this is set (service argument -logdebug).</summary>
        public bool _LogDebug;

        public bool LogDebug
        {
            get { return _LogDebug; }
            set { _LogDebug = value; }
        }

        /// <summary>Protocol packets are logged only while this is set (service argument -logpackets).</summary>
        public bool LogPackets { get; set; }

        /// <summary>
        /// Shows the message on the console (the command line reports its results this way) and hands it to
        /// every OnLogMessage handler.
        /// </summary>
        public virtual void Log(Level level, string message)
        {
            Console.WriteLine(message);
            OnLogMessage?.Invoke(level, message);
        }

        public void Log(Exception ex)
        {
            Log(Level.Error, ex.ToString());
        }

        /// <summary>Trims the log store to its size limit.</summary>
        public void HouseKeep()
        {
            Truncate();
        }

        protected virtual void Truncate()
        {
        }
    }
}
