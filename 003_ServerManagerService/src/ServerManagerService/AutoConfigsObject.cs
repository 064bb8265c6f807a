using System;
using System.Collections.Generic;
using ServerManagerLibrary;
using XPlatformServer;
using XPlatformShared;
using XPlatformShared.Protocols;

namespace ServerManagerService
{
    /// <summary>
    /// Auto-configuration CRUD and run state: an auto-configuration walks a directory and makes,
    /// updates and removes hosts, putting them in groups and assigning templates and reports
    /// (AutoConfigService runs it).
    /// </summary>
    public class AutoConfigsObject : BaseExecutableObject<AutoConfigModel, AutoConfigsDat, AutoConfigStateDat>, IReferencesObject<AutoConfigModel>
    {
        private const string OBJECT_NAME = "Auto Configs Object";
        private const string OBJECT_DESC = "Implements auto-configuration CRUD and state.";

        public static AutoConfigsObject Instance;

        public AutoConfigsObject() : base("9E4A1B7C3D5F4A2B8C6D0E1F2A3B4C53", OBJECT_NAME, OBJECT_DESC, new AutoConfigsDat())
        {
            Instance = this;
        }

        /// <summary>Each auto-configuration keeps its state in its own file, e.g. "State\AutoConfigs\AutoConfig-3.state".</summary>
        public static string GetStateFileName(AutoConfigModel model)
        {
            return String.Format("State\\AutoConfigs\\AutoConfig-{0}.state", model.Id);
        }

        protected override AutoConfigStateDat CreateStateDat(AutoConfigModel model)
        {
            return new AutoConfigStateDat(model);
        }

        public void RemoveReferences(uint id)
        {
            // Auto-configurations are referenced by nothing else.
        }

        /// <summary>The auto-configurations that reference the model, or null when none does.</summary>
        public List<BasePkNameModel> GetReferencingModels(BasePkNameModel model)
        {
            List<BasePkNameModel> referencingModels = null;
            foreach (var autoConfigModel in dat.Items)
            {
                if (autoConfigModel.References(model))
                {
                    if (referencingModels == null)
                        referencingModels = new List<BasePkNameModel>();
                    referencingModels.Add(autoConfigModel);
                }
            }
            return referencingModels;
        }

        /// <summary>Takes the model out of every auto-configuration that references it, and saves those.</summary>
        public void RemoveReferencingModels(BasePkNameModel model)
        {
            foreach (var autoConfigModel in dat.Items)
            {
                if (autoConfigModel.References(model))
                {
                    var copy = new AutoConfigModel(autoConfigModel);
                    copy.RemoveReferences(model);
                    Update(this, copy);
                }
            }
        }

        /// <summary>
        /// A deleted group leaves the auto-configurations' assignments (host, template and report
        /// groups they put hosts in).
        /// </summary>
        public void RemoveGroup(object sender, GroupModel groupModel)
        {
            foreach (var autoConfigModel in dat.Items)
            {
                var copy = new AutoConfigModel(autoConfigModel);
                if (copy.HostAssignmentsModel.RemoveGroup(groupModel.Id))
                    Update(sender, copy);
            }
        }
    }
}
