using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Binds to the host's LDAP server on the template's port at its path (the root when empty),
    /// with the template's credentials when it authenticates, else anonymously, and reads the
    /// entry: OK with the response time; critical when the server cannot be reached, refuses the
    /// bind or has no such entry.
    /// </summary>
    public class LdapMonitor : BaseFunctionMonitor
    {
        private LdapMonitorModel typeModel;

        public LdapMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
        }

        protected override void Initialize(bool controlThread)
        {
            base.Initialize(controlThread);
            typeModel = (LdapMonitorModel)Template.TypeModel;
        }

        public override ResultTypes ResultType => ResultTypes.Ldap;

        /// <summary>The entry's path, e.g. LDAP://host:389/dc=example,dc=com.</summary>
        private string GetPath()
        {
            var path = $"LDAP://{Host.Name}:{typeModel.Port}";
            return string.IsNullOrWhiteSpace(typeModel.Path) ? path : $"{path}/{typeModel.Path.Trim()}";
        }

        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            var srm = new SResultModel(ResultType);
            var rm = (ResponseTimeResultModel)srm.ResultModel;
            var path = GetPath();
            var kvps = new Dictionary<string, object> { { Resources.PATH, path } };

            var sw = Stopwatch.StartNew();
            try
            {
                using (var entry = typeModel.Authenticate
                    ? new DirectoryEntry(path, typeModel.UserName, typeModel.Pswd, AuthenticationTypes.None)
                    : new DirectoryEntry(path, null, null, AuthenticationTypes.Anonymous))
                {
                    // Reading the properties binds and fetches the entry.
                    await Task.Run(() => entry.RefreshCache(), cts.Token);
                }
                rm.ResponseTime = sw.ElapsedMilliseconds;
                kvps.Add(Resources.RESPONSE_TIME, rm.ResponseTime);
                rm.Message = Resources.STATUS.AppendKvps(kvps);
                rm.State = ResultState.OK;
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                // The directory client reports refused connections, failed binds and missing
                // entries with exceptions of its own (COMException on Windows, LDAP errors under
                // Mono), so any failure of the bind is the server's.
                kvps.Add(Resources.ERROR, e.InnerException?.Message ?? e.Message);
                rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                rm.State = ResultState.Critical;
            }
            Log(Level.Info, rm.DisplayMessage);
            rm.EndTime = DateTime.Now;
            return srm;
        }
    }
}
