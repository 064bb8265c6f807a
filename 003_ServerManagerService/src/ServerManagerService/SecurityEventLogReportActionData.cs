/*
 * Expands report template tags for security event log reports. Outside item iteration, it applies
 * the base tags and then {LOG} and {DATE_RANGE}. Inside iteration, it returns every data table as
 * an ASCII table.
 */
using System;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformShared.Data;

namespace ServerManagerService {
	public class SecurityEventLogReportActionData<T> : TableReportActionData where T : BaseSecurityEventLogReportModel {
		protected T TypeModel { get; private set; }

		public SecurityEventLogReportActionData(ReportModel reportModel) : base(reportModel) {
			TypeModel = (T)reportModel.TypeModel;
		}

		public override string ReplaceTags(string buf, bool iterateItems, bool isHtml) {
			if (buf == null) {
				return null;
			}

			if (!iterateItems) {
				buf = base.ReplaceTags(buf, iterateItems, isHtml);

				if (buf.Contains("{LOG}")) {
					buf = buf.Replace("{LOG}", I18NResources.EVENT_LOG_SECURITY);
				}

				if (buf.Contains("{DATE_RANGE}")) {
					buf = buf.Replace("{DATE_RANGE}", TypeModel.DateCriteriaModel.ToString());
				}

				return buf;
			}

			// Concatenation treats the null start as empty. The result is the tables joined with
			// CRLF, or null when there are none.
			buf = null;

			foreach (DataTableEx dt in GetDataTables(isHtml)) {
				buf += dt.ToAsciiTable() + "\r\n";
			}

			return buf;
		}
	}
}
