/*
 * Logon-specific monitor state that keeps all base behaviour and overrides only the version, fixed
 * at 1.
 */
using System;
using Newtonsoft.Json.Linq;
using ServerManagerLibrary;

namespace ServerManagerService
{
    public class LogonMonitorStateDat : BaseMonitorStateDat
    {
        protected override byte Version { get { return 1; } }

        /// <summary>
        /// Adds no state of its own; both models go straight to the base constructor.
        /// </summary>
        public LogonMonitorStateDat(HostModel hostModel, TemplateModel templateModel)
            : base(hostModel, templateModel) { }
    }
}
