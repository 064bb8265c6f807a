/*
 * Starts a program or script on a host through WMI's Win32_Process.Create and can block until it
 * exits. Execute rewrites the path with ToLocalPath and picks an interpreter from the file
 * extension: PowerShell for .ps1, cscript for .vbs, .vbe and .wsf, and none otherwise. It then
 * quotes the path with Escape and builds one command line. A nonzero Create return code becomes an
 * exception whose text comes from GetErrorMessage; with wait set, WaitForProcess polls the host's
 * process list until the new process ID is gone. GetExecutableFileName applies the same extension
 * rule but returns only the program name.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Threading.Tasks;

namespace ServerManagerWindowsLibrary
{
    public static class ExecutionUtil
    {
        const string POWERSHELL_EXE = "powershell.exe";
        const string CSCRIPT_EXE = "cscript.exe";

        /// <summary>
        /// Returns the interpreter that runs a script of this type, or the file's own full path for
        /// anything else. Extension matching is ordinal and case-sensitive, so "RUN.PS1" yields its
        /// full path rather than powershell.exe.
        /// </summary>
        public static string GetExecutableFileName(FileInfo fi)
        {
            if (fi.Extension.Equals(".ps1"))
            {
                return POWERSHELL_EXE;
            }
            else
            {
                if (fi.Extension.Equals(".vbs") || fi.Extension.Equals(".vbe") || fi.Extension.Equals(".wsf"))
                {
                    return CSCRIPT_EXE;
                }
                else
                {
                    return fi.FullName;
                }
            }
        }

        /// <summary>
        /// Wraps a path in double quotes when it contains a space, so the command line keeps it as
        /// one token; a quote already present at either end is not added again. Example: C:\My
        /// Tools\a.exe becomes "C:\My Tools\a.exe", while C:\Tools\a.exe is returned unchanged.
        /// </summary>
        public static string Escape(string fileName)
        {
            if (fileName.Contains(" "))
            {
                if (!fileName.StartsWith("\""))
                {
                    fileName = "\"" + fileName;
                }

                if (!fileName.EndsWith("\""))
                {
                    fileName = fileName + "\"";
                }
            }

            return fileName;
        }

        public static void Execute(HostModel host, ManagementScope ms, string scriptOrExecutable, string arguments, bool wait)
        {
            // 1. create Path to all executable
            scriptOrExecutable = scriptOrExecutable.ToLocalPath(host.Name);

            // The FileInfo is taken before quoting, so its Extension reads ".ps1" rather than a
            // value ending in a quote mark.
            var fi = new FileInfo(scriptOrExecutable);

            scriptOrExecutable = Escape(scriptOrExecutable);

            string commandLineString;

            if (fi.Extension.Equals(".ps1"))
            {
                // Example: C:\My Scripts\run.ps1 with arguments "-x 1" gives powershell.exe -file
                // "C:\My Scripts\run.ps1" -x 1; empty arguments leave a trailing space.
                commandLineString = POWERSHELL_EXE + " -file " + scriptOrExecutable + " " + arguments;
            }
            else
            {
                if (fi.Extension.Equals(".vbs") || fi.Extension.Equals(".vbe") || fi.Extension.Equals(".wsf"))
                {
                    commandLineString = CSCRIPT_EXE + " " + scriptOrExecutable + " " + arguments;
                }
                else
                {
                    commandLineString = scriptOrExecutable + " " + arguments;
                }
            }

            var ops = new ObjectGetOptions();
            var mp = new ManagementPath("Win32_Process");

            using (var mc = new ManagementClass(ms, mp, ops))
            {
                ManagementBaseObject mbo = mc.GetMethodParameters("Create");
                mbo["CommandLine"] = commandLineString;

                ManagementBaseObject result = mc.InvokeMethod("Create", mbo, null);
                // Create reports 0 on success; any other value is turned into text and thrown
                // together with the command and the target server.
                var returnCode = (UInt32)result.Properties["ReturnValue"].Value;

                if (returnCode != 0)
                {
                    throw ExceptionExtensions.Create(Resources.REMOTE_EXECUTE_ERROR,
                        new Dictionary<string, object>() { 
                            { Resources.COMMAND, commandLineString }, 
                            { Resources.HOST, ms.Path.Server },
                            { Resources.ERROR, GetErrorMessage(returnCode) } 
                        });
                }

                if (wait)
                {
                    var processId = Convert.ToUInt32(result.Properties["ProcessId"].Value);

                    // Runs the async poll on the thread pool and blocks this caller until it
                    // completes, so Execute returns only after the process has left the host's
                    // process list.
                    Task.Run(() => WaitForProcess(ms, processId)).GetAwaiter().GetResult();
                }
            }
        }

        /// <summary>
        /// Queries Win32_Process for the one process ID every 100 ms and returns once the query
        /// comes back empty; each result set and its objects are disposed before the next query.
        /// </summary>
        private static async Task WaitForProcess(ManagementScope ms, uint processId)
        {
            var condition = string.Format("ProcessID={0}", processId);

            var col = Win32Process.GetInstances(ms, condition);

            while (col.Count > 0)
            {
                foreach (Win32Process mo in col)
                {
                    mo.Dispose();
                }
                col.Dispose();

                await Task.Delay(100);

                col = Win32Process.GetInstances(ms, condition);
            }

            col.Dispose();
        }

        /// <summary>
        /// Maps a Create return code to a resource message; Success and any code not listed in
        /// RemoteExecuteErrors fall to ERROR_UNDEFINED.
        /// </summary>
        private static string GetErrorMessage(UInt32 code)
        {
            switch ((RemoteExecuteErrors)code)
            {
                case RemoteExecuteErrors.AccessDenied:
                    {
                        return Resources.ERROR_ACCESS_DENIED;
                    }
                case RemoteExecuteErrors.InsufficientPrivilege:
                    {
                        return Resources.ERROR_INSUFFICIENT_PRIVILEGE;
                    }
                case RemoteExecuteErrors.UnknownFailure:
                    {
                        return Resources.ERROR_UNKNOWN_FAILURE;
                    }
                case RemoteExecuteErrors.PathNotFound:
                    {
                        return Resources.ERROR_PATH_NOT_FOUND;
                    }
                case RemoteExecuteErrors.InvalidParameter:
                    {
                        return Resources.ERROR_INVALID_PARAMETER;
                    }
                default:
                    {
                        return Resources.ERROR_UNDEFINED;
                    }
            }
        }

        enum RemoteExecuteErrors
        {
            Success = 0,
            AccessDenied = 2,
            InsufficientPrivilege = 3,
            UnknownFailure = 8,
            PathNotFound = 9,
            InvalidParameter = 21
        }
    }
}
