/*
 * Action data whose content is a TableReportContentModel of prepared data tables. One constructor
 * starts with an empty model for a report to fill, and the other takes a supplied one.
 */
using ServerManagerLibrary;
using System.Collections.Generic;
using XPlatformShared;
using XPlatformShared.Data;

namespace ServerManagerService
{
    public class TableReportActionData : ReportActionData
    {
        /// <summary>
        /// An as-cast, so this is null if BaseContent holds another type.
        /// </summary>
        public TableReportContentModel ContentModel => BaseContent as TableReportContentModel;

        public TableReportActionData(ReportModel reportModel) : base(ExecutableState.Completed, reportModel)
        {
            BaseContent = new TableReportContentModel();
        }

        public TableReportActionData(ExecutableState state, ReportModel reportModel, TableReportContentModel contentModel) : base(state, reportModel)
        {
            BaseContent = contentModel;
        }

        public bool IsEmpty => ContentModel.IsEmpty;

        protected override Dictionary<string, object> SimpleMetaData
        {
            get
            {
                // Only the first table is examined. If it lacks a DATE_RANGE property, none is
                // added, even if later tables have one.
                Dictionary<string, object> dict = base.SimpleMetaData;
                foreach (DataTableEx dt in ContentModel.DataTables)
                {
                    object o = dt.GetExtendedProperty("DATE_RANGE");
                    if (o == null)
                    {
                        break;
                    }
                    dict.Add(Resources.DATE_RANGE, o.ToString());
                    break;
                }
                return dict;
            }
        }

        public override IEnumerable<DataTableEx> GetDataTables(bool isHtml = false)
        {
            foreach (DataTableEx dtt in ContentModel.DataTables)
            {
                // Each stored table is expanded through its own GetDataTables, while the audit
                // form yields the stored tables unchanged.
                foreach (DataTableEx dt in dtt.GetDataTables(isHtml))
                {
                    yield return dt;
                }
            }
        }

        public override IEnumerable<DataTableEx> GetAuditDataTables(bool isHtml = false)
        {
            foreach (DataTableEx dt in ContentModel.DataTables)
            {
                yield return dt;
            }
        }

    }
}
