/*
 * Reads ping summary-report options from a binary stream, accepting only version 1, and reports
 * its template type as Ping.
 */
using System;
using System.IO;

using ServerManager.Lib.Logs.Filters;
using ServerManager.Lib.Reports.Summary;

using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.Ping
{
	[Serializable]
	public class PingSummaryReportTemplateOptionsCfg : BaseSummaryReportTemplateOptionsCfg
	{
		private const byte VERSION_1 = 1;
		public bool ShowChart;
		public DateCriteriaCfg DateCriteriaCfg;

		public PingSummaryReportTemplateOptionsCfg(BinaryReader br)
		{
			var version = br.ReadByte();
			if (version > VERSION_1 || version == 0)
				throw new VersionException(this, version);
			ShowChart = br.ReadBoolean();
			// Date criteria follow only when the chart flag is true. Otherwise an empty default is
			// built, so DateCriteriaCfg is never null and the stream is not advanced.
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
				return TemplateTypes.Ping;
			}
		}
	}
}
