using System;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformShared.Protocols.Roap;

namespace ServerManagerService
{
    /// <summary>
    /// Writes the action data to the file the action names, in the format of its extension (html,
    /// csv, txt, pdf), with the {TAGS} of the name replaced.
    /// </summary>
    public class FileActionService : BaseActionService
    {
        public FileActionService(Sender sender, ISenderLogger logger, BaseExecutable executable) : base(sender, logger, executable) { }

        protected override Task ExecuteAsync(ActionModel model, BaseModel typeModel, ActionData data)
        {
            var fileModel = TypeModel<FileActionModel>(model);
            var fileName = FileExportFactory.Export(fileModel.FileName, fileModel.SaveOptions, fileModel.IsMetaDataEnabled, data, logger);
            Log(Level.Debug, Resources.FILE.AppendKvp(Resources.NAME, fileName));
            return Task.CompletedTask;
        }
    }
}
