/*
 * Reads performance-counter summary-report options from a binary stream, accepting only version 1,
 * and reports its template type as PerformanceCounter.
 */
using System;
using System.IO;

using ServerManager.Lib.Logs.Filters;
using ServerManager.Lib.Reports.Summary;

using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.PerformanceCounter
{
	public class PerformanceCounterSummaryReportTemplateOptionsCfg : BaseSummaryReportTemplateOptionsCfg
	{
		private const byte VERSION_1 = 1;
		public bool ShowChart;
		public DateCriteriaCfg DateCriteriaCfg;

		public PerformanceCounterSummaryReportTemplateOptionsCfg(BinaryReader br)
		{
			var version = br.ReadByte();
			if (version > VERSION_1 || version == 0)
				throw new VersionException(this, version);
			ShowChart = br.ReadBoolean();
			// Date criteria are on the stream only when the chart flag is set. Otherwise a default
			// DateCriteriaCfg is built, so the field is never null and no further bytes are
			// consumed.
			if (ShowChart)
			{
				DateCriteriaCfg = new DateCriteriaCfg(br);
			}
			else
			{
				DateCriteriaCfg = new DateCriteriaCfg();
			}
		}

		public override TemplateTypes Type
		{
			get
			{
				return TemplateTypes.PerformanceCounter;
			}
		}
	}
}
