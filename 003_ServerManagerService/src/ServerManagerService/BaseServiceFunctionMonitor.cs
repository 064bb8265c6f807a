using System;
using System.Threading.Tasks;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// A check monitor whose check is done by a monitor service of the Windows library. The
    /// subclass makes the service, in its constructor or in InitializeService, which runs before
    /// each check (a service is for one run: it is given the last stored result); each check is
    /// the service's ExecuteAsync.
    /// </summary>
    public abstract class BaseServiceFunctionMonitor<M, S> : BaseFunctionMonitor
        where M : BaseTemplateTypeModel
        where S : BaseMonitorService<M>
    {
        /// <summary>The template's own settings.</summary>
        protected M typeModel;
        /// <summary>The service that does the check.</summary>
        protected S service;

        protected BaseServiceFunctionMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
            typeModel = (M)template.TypeModel;
        }

        /// <summary>Makes the service for the next check when the subclass has not made it in its constructor.</summary>
        protected virtual void InitializeService()
        {
        }

        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            var previous = service;
            InitializeService();
            if (previous != null && previous != service)
            {
                previous.Dispose();
            }
            return await service.ExecuteAsync();
        }
    }
}
