/*
 * Abstract base for the per-template options stored in summary reports; each subclass reports
 * through Type which template type it belongs to.
 */
namespace ServerManager.Lib.Reports.Summary
{
    using System;

    using ServerManager.Lib.Cfgs;
    using ServerManager.Lib.Templates;

    using ServerManagerLibrary;
    using TemplateTypes = ServerManager.Lib.Templates.TemplateTypes;

    public abstract class BaseSummaryReportTemplateOptionsCfg : BaseCfg
    {
        #region Properties.

        public abstract TemplateTypes Type { get; }

        #endregion
    }
}
