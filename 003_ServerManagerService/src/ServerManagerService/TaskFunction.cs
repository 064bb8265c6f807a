/*
 * Runs a program on the local machine as a monitor check. ExecuteWithResult starts the process
 * with both output streams redirected and waits up to the template's Timeout in seconds. It then
 * maps the exit code to the result. A timeout throws instead of setting a result state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Runs the template's program on the service's machine and waits for it: exit code 0 is OK,
    /// any other exit code is an error, and a program still running after the timeout is stopped
    /// and is an error.
    /// </summary>
    public class TaskFunction : BaseFunctionMonitor
    {
        /// <summary>
        /// Read in the constructor, so the template's type model must already be a
        /// TaskFunctionModel when the monitor is created.
        /// </summary>
        private readonly TaskFunctionModel typeModel;

        public TaskFunction(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
            typeModel = (TaskFunctionModel)template.TypeModel;
        }

        public override ResultTypes ResultType => ResultTypes.TaskFunction;

        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            // The result comes from the template's type model, so its ResultModel must be a
            // TaskFunctionResultModel for the cast below.
            var srm = Template.TypeModel.CreateResult();
            var rm = (TaskFunctionResultModel)srm.ResultModel;

            var startInfo = new ProcessStartInfo(typeModel.FileName, typeModel.Args ?? string.Empty)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            Log(Level.Verbose, Resources.EXECUTING.AppendKvp(Resources.FILE, typeModel.FileName));
            using (var process = Process.Start(startInfo))
            {
                // Both streams are drained from the start, so a program that fills a pipe buffer
                // cannot stall while the monitor waits for it to exit.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                // Timeout is in seconds: 30 waits 30,000 ms, and 0 or less passes -1, which waits
                // with no limit.
                var exited = Task.Run(() => process.WaitForExit(typeModel.Timeout > 0 ? typeModel.Timeout * 1000 : -1));
                if (!await exited)
                {
                    process.Kill();
                    throw new TimeoutException(Resources.TIMEOUT.AppendKvp(Resources.FILE, typeModel.FileName));
                }
                process.WaitForExit();
                rm.ExitCode = process.ExitCode;
                // Standard output comes first and standard error is appended straight after it,
                // with no separator.
                rm.Output = (await output) + (await error);
            }

            rm.Message = $"{Resources.EXIT_CODE}: {rm.ExitCode}";
            if (rm.ExitCode != 0)
            {
                rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, new Dictionary<string, object>
                {
                    { Resources.FILE, typeModel.FileName },
                    { Resources.EXIT_CODE, rm.ExitCode },
                });
                rm.State = ResultState.Error;
            }
            else
            {
                rm.State = ResultState.OK;
            }
            rm.EndTime = DateTime.Now;
            return srm;
        }
    }
}
