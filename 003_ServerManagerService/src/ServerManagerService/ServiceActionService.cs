/*
 * Runs one service action through the service controller on a background task. The action's model
 * decides which machine is used, how long each wait may last, and whether the service is stopped,
 * started or both. A restart is a stop followed by a start on the same controller, so the stop
 * must finish, or its wait must fail, before any start is tried. The status last read is logged at
 * the end.
 */
using System;
using System.ServiceProcess;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformShared.Protocols.Roap;

namespace ServerManagerService
{
    /// <summary>
    /// Starts, stops or restarts a service of the host through the service controller and waits
    /// for it to reach the state.
    /// </summary>
    public class ServiceActionService : BaseActionService
    {
        public ServiceActionService(Sender sender, ISenderLogger logger, BaseExecutable executable) : base(sender, logger, executable) { }

        protected override async Task ExecuteAsync(ActionModel model, BaseModel typeModel, ActionData data)
        {
            var serviceModel = TypeModel<ServiceActionModel>(model);
            // An empty host, or one that resolves as local, becomes ".", the controller's name for
            // this machine; any other host is passed on as a remote machine name.
            var machine = string.IsNullOrEmpty(serviceModel.Host) || NetworkUtil.IsHostNameOrIpLocal(serviceModel.Host) ? "." : serviceModel.Host;
            // Timeout is in seconds and applies to each wait on its own; for example 30 allows 30
            // seconds for the stop and another 30 for the start of a restart.
            var timeout = TimeSpan.FromSeconds(serviceModel.Timeout);
            // The controller's calls block, so they run on a thread-pool task instead of holding
            // the caller's async flow.
            await Task.Run(() =>
            {
                using (var controller = new ServiceController(serviceModel.ServiceName, machine))
                {
                    if (serviceModel.ExecutableActionType == ExecutableActionTypes.Stop || serviceModel.ExecutableActionType == ExecutableActionTypes.Restart)
                    {
                        // A service that is already stopped is left alone, so Stop is only called
                        // on one that is not yet stopped.
                        if (controller.Status != ServiceControllerStatus.Stopped)
                        {
                            controller.Stop();
                            controller.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                        }
                    }
                    // Start and Restart both reach the start step; Stop does not.
                    if (serviceModel.ExecutableActionType != ExecutableActionTypes.Stop)
                    {
                        // The controller keeps the status it last read, so it is read again before
                        // the check below.
                        controller.Refresh();
                        if (controller.Status != ServiceControllerStatus.Running)
                        {
                            controller.Start();
                            controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
                        }
                    }
                    Log(Level.Info, Resources.NAME.AppendKvp(Resources.NAME, serviceModel.ServiceName).AppendKvp(Resources.STATE, controller.Status));
                }
            });
        }
    }
}
