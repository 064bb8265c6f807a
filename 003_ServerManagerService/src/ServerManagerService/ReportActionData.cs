using System;
using System.Collections.Generic;
using System.Linq;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// What a report's actions are told: the state, the report and what it produced (BaseContent).
    /// Adds the report and its hosts to the metadata and the {NAME} and {HOSTS} tags.
    /// </summary>
    public class ReportActionData : ActionData
    {
        public ReportModel Model { get; }
        /// <summary>The report's output (a table or summary content model), set when it has run.</summary>
        public BaseModel BaseContent { get; set; }

        public ReportActionData(ExecutableState state, ReportModel model) : base(state)
        {
            Model = model;
        }

        public ReportActionData(ExecutableState state, ReportModel model, SResultModel result) : base(state, result)
        {
            Model = model;
        }

        private List<HostModel> AssignedHosts => Model == null ? new List<HostModel>() : HostsObject.Instance.GetAssignedHostTree(Model) ?? new List<HostModel>();

        /// <summary>The names of the hosts the report is assigned to, sorted.</summary>
        public virtual string HostsString => string.Join(", ", AssignedHosts.Select(h => h.Name).Distinct().OrderBy(n => n).ToArray());

        protected virtual int NumberOfHosts => AssignedHosts.Select(h => h.Id).Distinct().Count();

        protected override Dictionary<string, object> SimpleMetaData
        {
            get
            {
                var meta = base.SimpleMetaData;
                if (Model != null)
                {
                    meta[Resources.REPORT] = Model.Name;
                    meta[Resources.HOSTS] = HostsString;
                }
                return meta;
            }
        }

        public override string ReplaceTags(string buf, bool iterateItems, bool isHtml)
        {
            buf = base.ReplaceTags(buf, iterateItems, isHtml);
            if (buf == null || Model == null)
                return buf;
            var name = Model.Name ?? string.Empty;
            if (buf.Contains("{NAME}"))
                buf = buf.Replace("{NAME}", isHtml ? name.ToHtml(true) : name);
            if (buf.Contains("{HOSTS}"))
                buf = buf.Replace("{HOSTS}", isHtml ? HostsString.ToHtml(true) : HostsString);
            if (buf.Contains("{NUMBER_OF_HOSTS}"))
                buf = buf.Replace("{NUMBER_OF_HOSTS}", NumberOfHosts.ToString());
            return buf;
        }
    }
}
