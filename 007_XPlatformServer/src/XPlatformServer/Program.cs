/*
 * Hosts the objects server as a Windows service. Main creates a Program, and its constructor picks
 * the product and service names from the command line, creates the file logger and passes itself
 * to ServiceBase.Run, which blocks while the service control manager calls OnStart and OnStop.
 * OnStart reads the logging switches and creates the ObjectsServer. OnStop closes that server and
 * clears the running flag that IsShuttingDown reports. Exceptions that escape elsewhere in the
 * process are appended to a separate log by the AppDomain handler.
 */
using System;
using System.ServiceProcess;
using XPlatformShared;
using XPlatformWindowsShared.ConsoleCtrl;
using System.Windows.Forms;
using XPlatformWindowsShared.IO;
using System.Resources;
using System.IO;
using Newtonsoft.Json;
using System.Diagnostics;

namespace XPlatformServer
{
    public class Program : ServiceBase
    {
        /// <summary>
        /// Assigned in the constructor, so it refers to the service instance as soon as Main has
        /// begun building it.
        /// </summary>
        public static Program Instance;

        ObjectsServer server;
        Logger logger;
        bool isRunning = false;


        static void Main(string[] args)
        {
            try
            {
                new Program(args);
            }
            catch (Exception ex)
            {
                // Reached when the constructor fails, including a failure inside ServiceBase.Run;
                // the message is printed and the process waits for a key before it exits.
                Console.WriteLine(ex.Message);
                Console.ReadKey();
            }
        }

        public Program(String[] args)
        {
            Instance = this;

            // Registered before anything else, so failures during the rest of start-up also reach
            // the unhandled-exception log.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);

            // With two or more arguments, the first sets the product name and the second the
            // service name, and any further arguments are ignored. With fewer than two, only the
            // default service name is set.
            if (args.Length >= 2)
            {
                XPath.PRODUCT_NAME = args[0];
                ServiceName = args[1];
            }
            else
            {
                ServiceName = "CBXPlatformServer";
            }

            // Created after the names are settled, because the service name is passed to the
            // logger.
            logger = FileLogger.CreateInstance(ServiceName, XPath.ServerLogFile, 10);

            try
            {
                ServiceBase.Run(this);
            }
            catch (Exception ex)
            {
                logger.Log(Level.ERROR, $"{ex.Message}\r\n{ex.StackTrace}");
                throw ex;
            }
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                isRunning = true;

                // These are the service start parameters, not the arguments given to Main.
                // "-logpackets" also turns on debug output through the logger's _LogDebug member.
                for(int i=0; i < args.Length; i++)
                {
                    if (args[i] == "-logdebug")
                    {
                        this.logger.LogDebug = true;
                    }
                    if (args[i] == "-logpackets")
                    {
                        this.logger.LogPackets = true;
                        this.logger._LogDebug = true;
                    }
                }


                if (this.logger.LogDebug)
                {
                    logger.Log(Level.DEBUG, $"Initializing (Verbose)...");
                }
                else
                {
                    logger.Log(Level.DEBUG, $"Initializing...");
                }

                if (this.logger.LogPackets)
                {
                    logger.Log(Level.DEBUG, $"Logging packets...");
                }

                // The logger passed here already carries the flags chosen above.
                server = new ObjectsServer(null, null, logger);
                logger.Log(Level.DEBUG, String.Format("{0} {1} started", ServiceName, Application.ProductVersion));
            }
            catch (Exception ex)
            {
                logger.Log(Level.ERROR, $"{ex.Message}\r\nStacktrace:\r\n{ex.StackTrace}");
                throw ex;
            }
        }

        void InputHandler(ConsoleEvent consoleEvent)
        {
            if (consoleEvent == ConsoleEvent.CTRL_BREAK)
            {
                OnStop();
            }
        }

        protected override void OnStop()
        {
            try
            {
                logger.Log(Level.DEBUG, "Stopping...");
                server.Close();
                logger.Log(Level.DEBUG, "Stopped " + ServiceName +" " + Application.ProductVersion);
            }
            catch (Exception ex)
            {
                logger.Log(Level.ERROR, ex.Message);
                throw ex;
            }
            finally
            {
                // Cleared in finally, so IsShuttingDown reports true even when closing the server
                // throws.
                isRunning = false;
            }
        }

        protected override void OnShutdown()
        {
            logger.Log(Level.DEBUG, "The operating system is shutting down.");
            // Shutdown goes through the normal stop path before the base handling runs.
            this.OnStop();
            base.OnShutdown();
        }

        private void CreateAppConfig(string fileName)
        {
            // An existing file is left as it is; only a missing file is created and filled with
            // the text of the embedded App resource.
            if (!File.Exists(fileName))
            {
                using (StreamWriter sw = File.CreateText(fileName))
                {
                    sw.Write(XPlatformServer.Properties.Resources.App);
                }
            }
        }

        public bool IsShuttingDown()
        {
            // Also true before OnStart has run, because isRunning starts out false.
            return !isRunning;
        }

        private void UnhandledExceptionHandler(System.Object sender, UnhandledExceptionEventArgs args)
        {
            try
            {
                // If the thrown object is not an Exception, this cast fails and the outer catch
                // drops it, so nothing is written.
                Exception e = (Exception)args.ExceptionObject;
                string path = string.Format($@"{XPath.CommonApplicationDataPath}\UnhandledException.log");
                DateTime now = DateTime.Now;
                // A fixed en-US culture keeps the timestamp text independent of the machine's
                // regional settings.
                System.Globalization.CultureInfo enUS = new System.Globalization.CultureInfo("en-US");
                string msg = string.Format($"<{Level.ERROR}> {now.ToString("yyyy/MM/dd HH:mm:ss", enUS)} {e.Message}\r\n{e.StackTrace}");

                using (StreamWriter sw = File.AppendText(path))
                {
                    sw.WriteLine(msg);
                }
            }
            catch (Exception)
            {
                // Unable to write to file log...assume read-only file system
            }
        }
    }
}
