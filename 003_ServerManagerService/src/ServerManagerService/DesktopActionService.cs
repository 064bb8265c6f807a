/*
 * Turns an action into a desktop notice and an optional sound, both raised as events on
 * TrayIconObject. It works on a fresh DesktopActionModel filled by Copy, and sets the message and
 * level on that instance. The work is synchronous, so a completed task is returned.
 */
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformShared.Protocols.Roap;

namespace ServerManagerService
{
    /// <summary>
    /// Shows the message on the desktops of the tray icons (004) connected to TrayIconObject, and
    /// plays the sound when the action has one.
    /// </summary>
    public class DesktopActionService : BaseActionService
    {
        public DesktopActionService(Sender sender, ISenderLogger logger, BaseExecutable executable) : base(sender, logger, executable) { }

        protected override Task ExecuteAsync(ActionModel model, BaseModel typeModel, ActionData data)
        {
            var desktopModel = new DesktopActionModel();
            desktopModel.Copy(TypeModel<DesktopActionModel>(model));
            // An empty configured message falls back to the data's short message; otherwise the
            // configured text has its tags replaced.
            desktopModel.Message = string.IsNullOrEmpty(desktopModel.Message) ? data.ShortMessage : data.ReplaceTags(desktopModel.Message);
            // Unless the action fixes its own level, the level of the triggering data is used.
            if (!desktopModel.SetLevel)
                desktopModel.Level = data.Level;
            var status = new GlobalStatus
            {
                State = data.ResultState,
                Title = data.ReplaceTags("{NAME}"),
                Message = data.Message
            };
            TrayIconObject.Instance.FireDesktopActionEvent(desktopModel, status);
            // The sound event is raised only when sound is enabled and a file name is set.
            if (desktopModel.IsSoundEnabled && !string.IsNullOrEmpty(desktopModel.SoundFileName))
                TrayIconObject.Instance.FireSoundActionEvent(desktopModel.SoundFileName);
            return Task.CompletedTask;
        }
    }
}
