/*
 * Runs a one-shot console tool that reads connection options from the command line, connects and
 * authenticates to a remote service, and asks it to enable or disable a named template. Main sets
 * up paths and a file logger, then the Program constructor does all the work. It wires the
 * cryptography delegates, prints usage for help flags, parses host, port, user, password, domain
 * and TLS options into an IpcServerModel, then calls Connect and Execute in that order. Connect
 * stores the client, the remote object client and the templates interface definition in the static
 * CD, which Execute reads and Main's finally block closes. Parse errors are logged with the usage
 * text, and later errors are logged as exceptions.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using XPlatform.Client;
using XPlatformShared;
using XPlatformShared.Formatting;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.KeepAlive;
using XPlatformShared.Protocols.WinAuth;
using Resources = ServerManagerLibrary.Resources;

namespace ServerManagerCLI
{
    internal class Program
    {
        private static Logger Logger { get; set; }

        private IpcServerModel IpcServerModel { get; set; }

        /// <summary>
        /// Set only by Connect after every connection step succeeds, so it stays null when
        /// connecting fails; Main's finally block reads it through null-conditional access for that
        /// reason.
        /// </summary>
        private static ConnectionData CD { get; set; }

        private static void Main(string[] args)
        {
            try
            {
                // Runs before the logger is created because the log file location comes from
                // CBPath.CliLogFile.
                CBPath.Initialize("Server Manager CLI 2022");
                Logger = FileLogger.CreateInstance(AboutViewModel.AssemblyTitle, CBPath.CliLogFile, 10);
                // The constructor performs the whole run (parse, connect, execute), so the
                // instance itself is not kept.
                new Program(args);
                Logger.HouseKeep();
            }
            catch (Exception ex)
            {
                // Only the message is logged here, not the full exception; most errors are already
                // logged inside the constructor, so this mainly catches failures from setup and
                // housekeeping.
                Logger.Log(Level.Error, $"\r\n\r\n{ex.Message}");
            }
            finally
            {
                try
                {
                    // Any exception from closing is swallowed so that shutdown never replaces an
                    // earlier error.
                    CD?.Client?.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        public Program(string[] args)
        {
            // These delegates route CryptographyCommands through the local wrappers, and they are
            // assigned before anything else can use them.
            CryptographyCommands.LegacyDecrypt = Decrypt;
            CryptographyCommands.Encrypt = EncryptEx;
            CryptographyCommands.Decrypt = DecryptEx;
            try
            {
                // Help flags are matched as exact, whole arguments anywhere in the list, and a
                // match prints usage without connecting.
                if (args.Contains("-help") || args.Contains("--help") || args.Contains("//help") || args.Contains("-man") || args.Contains("--man") || args.Contains("//man"))
                {
                    Console.WriteLine(PrintUsage());
                    return;
                }

                if (!GetCommandLineAttributeValue("-h", args, true, out string host))
                {
                    host = Dns.GetHostName();
                }

                // The fallback port 21843 matches the default shown by PrintUsage.
                if (!GetCommandLineAttributeValue("-port", args, true, out ushort port))
                {
                    port = 21843;
                }

                // User and password are required, so a missing -u or -p throws and ends up in the
                // invalid-syntax log below. For example, "-u admin -t T1" fails on -p.
                GetCommandLineAttributeValue("-u", args, false, out string u);
                GetCommandLineAttributeValue("-p", args, false, out string p);
                GetCommandLineAttributeValue("-d", args, true, out string d);
                // The -x value goes through Convert.ToBoolean, so "true" or "FALSE" are accepted
                // and "yes" throws.
                GetCommandLineAttributeValue("-x", args, true, out bool e);
                IpcServerModel = new IpcServerModel() { Host = host, Port = port, User = u, Pswd = p, Domain = d, Encrypt = e };
            }
            catch (Exception ex)
            {
                // The message combines the error, a usage header and the full usage text, and the
                // method returns before Connect, so nothing is opened.
                Logger.Log(Level.Error, "\r\n\r\n" + Resources.CLI_INVALID_SYNTAX.AppendKvpOnNewLine(Resources.ERROR, ex.Message) + "\r\n\r\n-------- " + Resources.CLI_USAGE + " --------\r\n\r\n" + PrintUsage());
                return;
            }

            try
            {
                // Execute relies on the static CD that Connect fills, so the order of these calls
                // matters.
                Connect();
                Execute(args);
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
        }

        /// <summary>
        /// Builds two text tables: the six connection options, then the commands table. Each
        /// command row nests its own argument table inside the description cell (see
        /// Command.ToRow).
        /// </summary>
        private string PrintUsage()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"{Resources.CLI_CONNECTION_PARAMETERS}:");
            AsciiTable connectivityHelp = new AsciiTable(false);
            connectivityHelp.AddColumn(Resources.ARGUMENTS ?? "");
            connectivityHelp.AddColumn(Resources.NAME ?? "");
            connectivityHelp.AddColumn(Resources.DESCRIPTION ?? "");
            CommandLineArg arg = new CommandLineArg() { Arg = "h", Name = "Host", Description = "The hostname the service is running.", DefaultValue = Dns.GetHostName() ?? "", IsOptional = true };
            connectivityHelp.AddRow(arg.ToRow());
            arg = new CommandLineArg() { Arg = "port", Name = "Port", Description = "The port the service us listening on.", DefaultValue = $"{(ushort)21843}", PossibleValues = $"1 - {(ushort)65535}", IsOptional = true };
            connectivityHelp.AddRow(arg.ToRow());
            arg = new CommandLineArg() { Arg = "x", Name = "Encrypt", Description = "True to connect using TLS 1.2.", DefaultValue = "false", PossibleValues = "true, false", IsOptional = true };
            connectivityHelp.AddRow(arg.ToRow());
            arg = new CommandLineArg() { Arg = "u", Name = "Username", Description = "The username of the account to connect as.", IsOptional = false };
            connectivityHelp.AddRow(arg.ToRow());
            arg = new CommandLineArg() { Arg = "p", Name = "Password", Description = "The account password.", IsOptional = false };
            connectivityHelp.AddRow(arg.ToRow());
            arg = new CommandLineArg() { Arg = "d", Name = "Domain", Description = "The domain to login to.", IsOptional = true };
            connectivityHelp.AddRow(arg.ToRow());
            sb.AppendLine(connectivityHelp.Generate());
            sb.AppendLine($"Commands:");
            Command cmd1 = new Command() { Arg = "enable", Name = "Enable", Description = "Automatically enable or disable the specified object" };
            cmd1.Args.Add(new CommandLineArg() { Arg = "t", Name = "Template", Description = "The name of the template." });
            cmd1.Args.Add(new CommandLineArg() { Arg = "e", Name = "Enable", Description = "True to enable.", DefaultValue = "true", PossibleValues = "true or false", IsOptional = true });
            cmd1.Args.Add(new CommandLineArg() { Arg = "w", Name = "Wait", Description = "The time to wait before enabling.", DefaultValue = "0", PossibleValues = $"0 - {(ushort)65535}", IsOptional = true });
            cmd1.Args.Add(new CommandLineArg() { Arg = "units", Name = "Units", Description = "The units to wait before enabling.", DefaultValue = "Minutes", PossibleValues = "Minutes, Hours, Days, Weeks", IsOptional = true });
            connectivityHelp = new AsciiTable(false);
            connectivityHelp.AddColumn(Resources.ARGUMENTS ?? "");
            connectivityHelp.AddColumn(Resources.NAME ?? "");
            connectivityHelp.AddColumn(Resources.DESCRIPTION ?? "");
            connectivityHelp.AddRow(cmd1.ToRow());
            sb.Append(connectivityHelp.Generate());
            return sb.ToString();
        }

        /// <summary>
        /// Scans args for the first element equal to key (exact and case-sensitive) and returns the
        /// element right after it as the value, whatever it looks like. For example, with args
        /// {"-u","admin","-p","x"} and key "-p", the match is at i=2, i+2=4 is not greater than 4,
        /// and the value is "x". A key that is absent returns false with null when optional and
        /// throws otherwise.
        /// </summary>
        private bool GetCommandLineAttributeValue(string key, string[] args, bool isOptional, out string value)
        {
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == key)
                    {
                        if (args.Length < i + 1)
                        {
                            if (isOptional)
                            {
                                value = null;
                                return false;
                            }
                            else
                                throw new Exception(Resources.CLI_COMMAND_LINE_PARAM_VALUE_NOT_FOUND_ERROR);
                        }
                        else
                        {
                            // This branch is reached when the key is the last argument and no
                            // value follows it.
                            if ((i + 2) > args.Length && !isOptional)
                                throw new Exception(Resources.CLI_COMMAND_LINE_PARAM_VALUE_NOT_FOUND_ERROR);
                            else
                            {
                                value = args[++i];
                                return true;
                            }
                        }
                    }
                }

                if (isOptional)
                {
                    value = null;
                    return false;
                }
                else
                    throw new Exception(Resources.CLI_COMMAND_LINE_PARAM_NOT_FOUND_ERROR);
            }
            catch (Exception ex)
            {
                // Rethrows with the parameter key appended to the message, so the user sees which
                // option failed.
                throw new Exception(ex.Message.AppendKvp(Resources.CLI_PARAMETER, key));
            }
        }

        /// <summary>
        /// Reads the raw string through the string overload and converts it with Convert.ToBoolean,
        /// which accepts "true" or "false" in any case. A missing optional key leaves value false
        /// and returns false.
        /// </summary>
        private bool GetCommandLineAttributeValue(string key, string[] args, bool isOptional, out bool value)
        {
            try
            {
                value = false;
                if (GetCommandLineAttributeValue(key, args, isOptional, out string str))
                {
                    value = Convert.ToBoolean(str);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message.AppendKvp(Resources.CLI_PARAMETER, key));
            }
        }

        /// <summary>
        /// Converts with Convert.ToUInt16, so "70000" or "-1" throws an OverflowException and "abc"
        /// throws a FormatException. Both are rewrapped with the key.
        /// </summary>
        private bool GetCommandLineAttributeValue(string key, string[] args, bool isOptional, out ushort value)
        {
            try
            {
                value = 0;
                if (GetCommandLineAttributeValue(key, args, isOptional, out string str))
                {
                    value = Convert.ToUInt16(str);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message.AppendKvp(Resources.CLI_PARAMETER, key));
            }
        }

        /// <summary>
        /// The "as string" cast passes null to the helper for any value that is not a string.
        /// </summary>
        public static string Decrypt(object value) => CryptographyHelper.LegacyDecrypt(value as string);

        public static string EncryptEx(object value) => CryptographyHelper.Encrypt(value as string);

        public static string DecryptEx(object value) => CryptographyHelper.Decrypt(value as string);

        private void Log(Exception ex)
        {
            Logger.Log(ex);
        }

        private void Log(Level level, string message)
        {
            Logger.Log(level, message);
        }

        /// <summary>
        /// Opens the client with three protocol ids: 1 keep-alive, 2 Windows authentication, and 16
        /// remote object access. It authenticates first and only then starts keep-alive and the
        /// object protocol. On any failure it closes the client it created and rethrows, so CD is
        /// set only for a fully working connection.
        /// </summary>
        private void Connect()
        {
            BaseClient client = null;
            try
            {
                Dictionary<ushort, ProtocolConfiguration> protocols = new Dictionary<ushort, ProtocolConfiguration>
                    {
                        { 1, new ProtocolConfiguration(1, typeof(KeepAliveProtocol)) },
                        { 2, new ProtocolConfiguration(2, typeof(WinAuthProtocolClient)) },
                        { 16, new ProtocolConfiguration(16, typeof(RemoteObjectAccessProtocolClient)) }
                    };
                client = new XPlatform.Client.Client(IpcServerModel.InternalModel, protocols, Logger, true);
                client.Connect();
                WinAuthProtocolClient winAuth = client.Initialize(2) as WinAuthProtocolClient;
                winAuth.Authenticate(IpcServerModel.User, IpcServerModel.Pswd, IpcServerModel.Domain);
                // A call that completes but leaves IsAuthenticated false is turned into an
                // access-denied error.
                if (!winAuth.IsAuthenticated)
                    throw new Exception(Resources.ERROR_ACCESS_DENIED);
                client.Initialize(1);
                Log(Level.Success, $"{Resources.AUTHENTICATED}  {Resources.USER}: {IpcServerModel.User}");
                RemoteObjectAccessProtocolClient roap = (RemoteObjectAccessProtocolClient)client.Initialize(16);
                // Lists the object interfaces the server exposes, and the templates object is
                // picked from them by its fixed interface id.
                ObjectInterfaceDefinition[] defs = roap.GetInterfaceDefinitions();
                if (defs == null)
                    throw new KeyNotFoundException();
                ObjectInterfaceDefinition templatesOid = defs.Where((i) => i.ObjectInterface.Id == "1F42B579F1ED4B59B91A56D975086957").FirstOrDefault();
                if (templatesOid == null)
                    throw new Exception($"{Resources.ERROR_OBJECT_NOT_FOUND}  {GetType().ToString()}");
                CD = new ConnectionData() { Client = client, Roap = roap, TemplatesObjectOid = templatesOid };
            }
            catch (Exception)
            {
                if (client != null)
                    client.Close();
                throw;
            }
        }

        /// <summary>
        /// Closes the client and logs the host using the client's ToString text.
        /// </summary>
        private void CloseConnection()
        {
            if (CD.Client != null)
            {
                CD.Client.Close();
                Log(Level.Success, $"{Resources.DISCONNECTED}  {Resources.HOST}: {CD.Client.ToString()}");
            }
        }

        /// <summary>
        /// Handles the single supported command. -t gives the template name, -e, -w and -units fill
        /// an ExecutionEnabledModel, and the model is sent to the remote Enable method.
        /// </summary>
        private void Execute(string[] args)
        {
            // -t is passed as required, so a missing -t throws from the helper with the parameter
            // key.
            if (GetCommandLineAttributeValue("-t", args, false, out string name))
            {
                ExecutionEnabledModel executionModel = new ExecutionEnabledModel();
                // When -e is missing, enabled is true, matching the default given in the help text.
                if (!GetCommandLineAttributeValue("-e", args, true, out bool enabled))
                    enabled = true;
                executionModel.Enabled = enabled;
                // Auto re-enable is switched on only when -w is given, even as "-w 0". Without -w,
                // the model's own defaults are left unchanged.
                if (GetCommandLineAttributeValue("-w", args, true, out ushort wait))
                {
                    executionModel.AutoReEnable = true;
                    executionModel.AutoReEnableFrequency = wait;
                }

                if (GetCommandLineAttributeValue("-units", args, true, out string units))
                {
                    // Enum.TryParse here has no ignore-case argument, so "Hours" parses and
                    // "hours" fails. Numeric text is also accepted by TryParse.
                    if (Enum.TryParse(units, out ClearFrequencyUnits u))
                    {
                        executionModel.AutoReEnableUnits = u;
                    }
                    else
                    {
                        throw new Exception(Resources.CLI_ERROR_UNITS.AppendKvp(Resources.CLI_UNITS, units));
                    }
                }

                // The arguments are passed positionally as this instance, the template name and
                // the model.
                CD.Roap.InvokeMethod(CD.TemplatesObjectOid, "Enable", new object[] { this, name, executionModel }, null);
                Log(Level.Success, Resources.CLI_UPDATE_SUCCESS.AppendKvp(Resources.TEMPLATE, name));
            }
            else
                throw new Exception(Resources.CLI_MISSING_COMMAND_ERROR + "\r\n\r\n-------- " + Resources.CLI_USAGE + " --------\r\n\r\n" + PrintUsage());
        }
    }
}
