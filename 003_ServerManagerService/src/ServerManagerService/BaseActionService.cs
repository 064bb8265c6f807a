using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformShared.Protocols.Roap;

namespace ServerManagerService
{
    /// <summary>
    /// Runs one action of its kind. A failure is kept in LastException and let through to the
    /// caller, which records it (the action's name, kind and error) in the executable's history.
    /// TestAsync runs the action with test data.
    /// </summary>
    public abstract class BaseActionService
    {
        protected readonly Sender sender;
        protected readonly ISenderLogger logger;
        /// <summary>The monitor, report or auto-configuration that fires the action (null for tests).</summary>
        protected readonly BaseExecutable executable;

        public Exception LastException { get; protected set; }

        protected BaseActionService(Sender sender, ISenderLogger logger, BaseExecutable executable)
        {
            this.sender = sender;
            this.logger = logger;
            this.executable = executable;
        }

        public async Task ExecuteAsync(ActionModel model, ActionData data)
        {
            LastException = null;
            try
            {
                if (!model.Enabled)
                {
                    Log(Level.Debug, Resources.ACTION_SUPPRESSED.AppendKvp(Resources.NAME, model.Name));
                    return;
                }
                await ExecuteAsync(model, model.TypeModel, data);
            }
            catch (Exception ex)
            {
                LastException = ex;
                throw;
            }
        }

        public Task TestAsync(ActionModel model)
        {
            var data = new ActionData(ExecutableState.Test) { ActionId = model.Id };
            return ExecuteAsync(model, model.TypeModel, data);
        }

        /// <summary>Does the action with its kind's settings.</summary>
        protected abstract Task ExecuteAsync(ActionModel model, BaseModel typeModel, ActionData data);

        protected T TypeModel<T>(ActionModel model) where T : BaseModel
        {
            return model.TypeModel as T ?? throw new InvalidOperationException(Resources.ACTION_ERROR.AppendKvps(new Dictionary<string, object>
            {
                { Resources.NAME, model.Name },
                { Resources.TYPE, model.Type }
            }));
        }

        protected void Log(Level level, string message)
        {
            logger?.Log(sender, level, message);
        }
    }
}
