/*
 * ExecuteAsync picks the action from the model's type and sends it to Stop, Start or both, with
 * the model's tag-replaced arguments. Stop works only from the file name. Start launches one
 * process and, when asked to wait, runs the blocking WaitForExit on a pool thread and turns a
 * timeout or a non-zero exit code into an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformShared.Protocols.Roap;

namespace ServerManagerService
{
    /// <summary>
    /// Process and script actions on this machine: Start runs the program with its arguments
    /// ({TAGS} replaced), Stop ends its running copies, Restart does both, PowerShell runs the file
    /// as a PowerShell script (powershell.exe, else pwsh). With Wait the action waits for the
    /// program to end and fails on a non-zero exit code.
    /// </summary>
    public class ProcessActionService : BaseActionService
    {
        public ProcessActionService(Sender sender, ISenderLogger logger, BaseExecutable executable) : base(sender, logger, executable) { }

        protected override async Task ExecuteAsync(ActionModel model, BaseModel typeModel, ActionData data)
        {
            var processModel = TypeModel<ExecutableActionModel>(model);
            // ReplaceTags may give null, so Start and the PowerShell command line always get a
            // string.
            var arguments = data.ReplaceTags(processModel.Arguments) ?? string.Empty;
            switch (processModel.ExecutableActionType)
            {
                case ExecutableActionTypes.Stop:
                    // Stop uses only the file name; arguments are ignored here.
                    Stop(processModel.FileName);
                    break;
                case ExecutableActionTypes.Restart:
                    // Stopping first matters: the new copy has the same process name, so a Stop
                    // after Start would kill it too.
                    Stop(processModel.FileName);
                    await Start(processModel, processModel.FileName, arguments);
                    break;
                case ExecutableActionTypes.PowerShell:
                    // Win32NT uses Windows PowerShell, any other platform pwsh. The script path is
                    // quoted so a path with spaces stays one argument, and the tag-replaced
                    // arguments follow it for the script.
                    var shell = Environment.OSVersion.Platform == PlatformID.Win32NT ? "powershell.exe" : "pwsh";
                    await Start(processModel, shell, $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{processModel.FileName}\" {arguments}");
                    break;
                default:
                    await Start(processModel, processModel.FileName, arguments);
                    break;
            }
        }

        private void Stop(string fileName)
        {
            // GetProcessesByName wants the name without path or extension, e.g.
            // "C:\Tools\agent.exe" gives "agent". Every process with that name matches, wherever
            // it was started from.
            var name = Path.GetFileNameWithoutExtension(fileName);
            foreach (var process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    Log(Level.Info, Resources.PROCESS_ID.AppendKvp(Resources.NAME, name).AppendKvp(Resources.PROCESS_ID, process.Id));
                    process.Kill();
                    // Waits up to 10 seconds per process. The result is not checked, so a slow
                    // exit does not stop the loop.
                    process.WaitForExit(10000);
                }
            }
        }

        private async Task Start(ExecutableActionModel processModel, string fileName, string arguments)
        {
            // An empty WorkingDirectory falls back to the service's current directory.
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = string.IsNullOrEmpty(processModel.WorkingDirectory) ? Environment.CurrentDirectory : processModel.WorkingDirectory
            };
            using (var process = Process.Start(startInfo))
            {
                Log(Level.Info, Resources.NAME.AppendKvp(Resources.NAME, fileName).AppendKvp(Resources.PROCESS_ID, process.Id));
                // Without Wait the action succeeds as soon as the process starts, whatever it
                // later returns.
                if (!processModel.Wait)
                    return;
                // Timeout is in seconds: 30 gives WaitForExit(30000). A Timeout of 0 checks once,
                // so a still-running process throws.
                var exited = await Task.Run(() => process.WaitForExit(processModel.Timeout * 1000));
                if (!exited)
                    throw new TimeoutException(Resources.NAME.AppendKvp(Resources.NAME, fileName));
                if (process.ExitCode != 0)
                    throw new Exception(Resources.ERROR.AppendKvp(Resources.NAME, fileName).AppendKvp("Exit code", process.ExitCode));
            }
        }
    }
}
