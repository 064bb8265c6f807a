using XPlatformShared;
using XPlatformWindowsShared.IO;
using XPlatformWindowsShared.ConsoleCtrl;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Threading;

namespace ServerManagerAgent
{
    public class Program : ServiceBase
    {
        private const string APP_CONFIG_FILE = "APP_CONFIG_FILE";

        public static DateTime StartedAt = DateTime.Now;

        public static Program Instance;
        private readonly Logger logger = null;
        private bool isRunning = false;
        private Controller controller;

        private static void Main(string[] args)
        {
            try
            {
				new Program(args);
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
                System.Console.ReadKey();
            }
        }

        readonly CancellationTokenSource cts = new CancellationTokenSource();

        public Program(string[] args)
        {
            Instance = this;

            CBPath.Initialize("Server Manager Agent 2022");

            var path = System.AppDomain.CurrentDomain.GetData(APP_CONFIG_FILE).ToString();
            var file = new FileInfo(path);
            path = $"{CBPath.CommonApplicationDataPath}\\{file.Name}";
            System.AppDomain.CurrentDomain.SetData(APP_CONFIG_FILE, path);

            CryptographyCommands.LegacyDecrypt = Decrypt;
            CryptographyCommands.Encrypt = EncryptEx;
            CryptographyCommands.Decrypt = DecryptEx;

            ServiceName = AboutViewModel.AssemblyTitle;

            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;

            logger = FileLogger.CreateInstance(ServiceName, CBPath.AgentLogFile, 10);

#if !DEBUG
            try
            {
#endif
                Run(this);
#if !DEBUG
            }
            catch (Exception exc)
            {
                logger.Log(Level.Error, exc.Message + "\r\n" + exc.StackTrace);
                throw exc;
            }
#endif
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                isRunning = true;

                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "-logdebug")
                    {
                        logger.LogDebug = true;
                    }
                    if (args[i] == "-logpackets")
                    {
                        logger.LogPackets = true;
                    }
                }

                if (logger.LogDebug)
                    logger.Log(Level.Notification, "Initializing (Verbose)...");
                else
                    logger.Log(Level.Notification, "Initializing...");

                controller = new Controller(logger, cts);
                logger.Log(Level.Notification, $"{ServiceName} {Version} started");
            }
            catch (Exception e)
            {
                logger.Log(Level.Error, e.Message + "\r\nStacktrace:\r\n" + e.StackTrace);
                throw e;
            }
        }

        void InputHandler(ConsoleCtrl.ConsoleEvent consoleEvent)
        {
            if (consoleEvent == ConsoleCtrl.ConsoleEvent.CTRL_C)
                OnStop();
        }

        protected override void OnStop()
        {
            try
            {
                logger.Log(Level.Notification, $"Stopping...");
                cts.Cancel();

                controller.Dispose();

                logger.Log(Level.Notification, $"Stopped {ServiceName} {Version}");
            }
            catch (Exception e)
            {
                logger.Log(Level.Error, e.Message);
                throw e;
            }
            finally
            {
                isRunning = false;
            }
        }

        protected override void OnShutdown()
        {
            logger.Log(Level.Notification, "The operating system is shutting down.");
            OnStop();
            base.OnShutdown();
        }

        public bool IsShuttingDown()
        {
            return !isRunning;
        }

        void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            try
            {
                var ex = (Exception)args.ExceptionObject;
                var filename = String.Format("{0}\\UnhandledException.log", XPath.CommonApplicationDataPath);

                DateTime DT = DateTime.Now;
                var DT_US = new System.Globalization.CultureInfo(1033);
                var message = String.Format("<{0}> {1} {2}\r\n{3}", Level.Error, DT.ToString("yyyy/MM/dd HH:mm:ss", DT_US), ex.Message, ex.StackTrace);

                using (StreamWriter sw = File.AppendText(filename))
                {
                    sw.WriteLine(message);
                }
            }
            catch (Exception exc)
            {
                Debug.WriteLine(exc.Message);
            }
        }

        string Version => AboutViewModel.Version;

        public static string Decrypt(object value)
        {
            return CryptographyHelper.LegacyDecrypt(value as string);
        }

        public static string EncryptEx(object value)
        {
            return CryptographyHelper.Encrypt(value as string);
        }

        public static string DecryptEx(object value)
        {
            return CryptographyHelper.Decrypt(value as string);
        }
    }
}
