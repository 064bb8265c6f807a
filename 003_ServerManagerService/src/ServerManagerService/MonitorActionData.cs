/*
 * Builds on the base action data by adding the monitor's host and template, which both the
 * metadata and the tag replacement read through null-tolerant properties. Tag replacement runs the
 * base replacement first, then fills this class's tags.
 */
using System;
using System.Collections.Generic;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// What a monitor's actions are told: the state, the monitor (host and template) and its
    /// result. Adds the host and template to the metadata and the {HOST}, {NAME} and {TEMPLATE}
    /// tags.
    /// </summary>
    public class MonitorActionData : ActionData
    {
        public MonitorModel Model { get; }

        public MonitorActionData(ExecutableState state, MonitorModel model) : base(state)
        {
            Model = model;
        }

        public MonitorActionData(ExecutableState state, MonitorModel model, SResultModel result) : base(state, result)
        {
            Model = model;
        }

        public TemplateModel Template => Model?.Template;
        /// <summary>
        /// Ids fall back to 0 when the monitor, its host or its template is missing.
        /// </summary>
        public uint TemplateId => Model?.Template?.Id ?? 0;
        public uint HostId => Model?.Host?.Id ?? 0;
        public string Host => Model?.Host?.Name;
        /// <summary>The result's model, or null without a result.</summary>
        public BaseResultModel ResultModel => SRM?.ResultModel;

        protected override Dictionary<string, object> SimpleMetaData
        {
            get
            {
                var meta = base.SimpleMetaData;
                // Without a monitor the base metadata comes back unchanged; a missing host or
                // template name is stored as null.
                if (Model != null)
                {
                    meta[Resources.HOST] = Host;
                    meta[Resources.TEMPLATE] = Template?.Name;
                }
                return meta;
            }
        }

        public override string ReplaceTags(string buf, bool iterateItems, bool isHtml)
        {
            buf = base.ReplaceTags(buf, iterateItems, isHtml);
            if (buf == null || Model == null)
                return buf;
            // Missing names become empty strings, so their tags are removed rather than left in
            // the text.
            var host = Host ?? string.Empty;
            var template = Template?.Name ?? string.Empty;
            if (buf.Contains("{HOST}"))
                buf = buf.Replace("{HOST}", isHtml ? host.ToHtml(true) : host);
            // {NAME} and {TEMPLATE} both give the template's name; for HTML output each value goes
            // through ToHtml first.
            if (buf.Contains("{NAME}"))
                buf = buf.Replace("{NAME}", isHtml ? template.ToHtml(true) : template);
            if (buf.Contains("{TEMPLATE}"))
                buf = buf.Replace("{TEMPLATE}", isHtml ? template.ToHtml(true) : template);
            return buf;
        }
    }
}
