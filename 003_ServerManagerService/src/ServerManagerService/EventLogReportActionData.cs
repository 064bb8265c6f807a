/*
 * Holds the results of one event log report run and turns them into output: report metadata, data
 * tables for normal and audit output, and tag replacement in message templates. The base class
 * receives the report's Model, which supplies the name and type. ReportModel holds the log-type
 * settings: columns, filter IDs and date criteria. The caller fills Entries, and the table methods
 * read it. In HTML output the LOG column is colored in GetDataTables and then kept unescaped by
 * EscapeHtml.
 */
using EvriVio;
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using XPlatformShared.Data;

namespace ServerManagerService
{
    public class EventLogReportActionData : ReportActionData
    {
        public EventLogReport Report;
        public EventLogReportModel ReportModel;

        /// <summary>
        /// These are the report rows. MetaData tolerates null here and reports a null count, but
        /// both table methods read Length directly, so this must be set before they are enumerated.
        /// </summary>
        public CBEventLogEntry[] Entries;

        public EventLogReportActionData(ExecutableState state, EventLogReport eventLogReport) : 
            base(state, eventLogReport.Model)
        {
            Report = eventLogReport;
            ReportModel = eventLogReport.LogTypeReportModel;
                      
            
        }

        /// <summary>
        /// Builds a comma-separated list of log names from the report's repository log IDs, sorted
        /// by name and de-duplicated, so logs System, Application, System give "Application,
        /// System". It queries the report again on every read.
        /// </summary>
        public string LogsString
        {
            get
            {
                var test = from i in Report.GetRepositoryLogIds()
                           orderby i.Log
                           select i;

                var test2 = (from i in test
                             select i.Log).Distinct();

                return string.Join(", ", test2.ToArray());
            }
        }

        public string FilterName
        {
            get
            {
                return FiltersObject.Instance.GetNames(ReportModel.FilterIds);
            }
        }

        #region Meta Data

        /// <summary>
        /// Builds a new dictionary on each read, so TIME is the moment of the call rather than of
        /// the run. COUNT is null when Entries is null, because the null-conditional operator skips
        /// the whole chain.
        /// </summary>
        public override Dictionary<string, object> MetaData
        {
            get
            {
                Dictionary<string, object> metaData = new Dictionary<string, object>()
                {
                    { Resources.REPORT, Model.Name },
                    { Resources.TYPE, Model.TypeModel.DisplayType },
                    { Resources.HOSTS, HostsString },
                    { Resources.LOGS, LogsString },
                    { Resources.FILTERS, FilterName },
                    { Resources.TIME, DateTime.Now.ToString() },
                    { Resources.DATE_RANGE, ReportModel.DateCriteriaModel.ToString() },
                    { Resources.COUNT, Entries?.Length.ToIntegerString() }
                };

                return metaData;
            }
        }
        #endregion

        #region Data Tables

        /// <summary>
        /// This is an iterator, so nothing runs until it is enumerated. An empty Entries yields no
        /// tables; otherwise one table is built from the column model and dt.GetDataTables(isHtml)
        /// produces the final tables from it.
        /// </summary>
        public override IEnumerable<DataTableEx> GetDataTables(bool isHtml = false)
        {
            if (Entries.Length == 0)
                yield break;

            DataTableEx dt = DataTableExtensions.CreateTableFromRows(Model.Name, ReportModel.ColumnsModel, Entries);

            // In HTML mode, unless LOG is a group-by key, LOG cells whose text equals one of three
            // localized log names are wrapped in a fixed color. Any other text is left unchanged.
            if (isHtml)
            {
                //Log needs special formatting
                if(!ReportModel.ColumnsModel.ContainsGroupByKey("LOG"))
                {
                    int logColumnIndex = dt.GetColumnIndexFromKey("LOG");

                    if (logColumnIndex > -1)
                    {
                        foreach (var row in dt.Rows)
                        {
                            if (row.Cells[logColumnIndex] is string log)
                            {
                                if (log == I18NResources.EVENT_LOG_SECURITY)
                                {
                                    row.Cells[logColumnIndex] = ApplyColor(log, "#d32f2f");
                                }
                                else if (log == I18NResources.EVENT_LOG_APPLICATION)
                                {
                                    row.Cells[logColumnIndex] = ApplyColor(log, "#1976d2");
                                }
                                else if (log == I18NResources.EVENT_LOG_SYSTEM)
                                {
                                    row.Cells[logColumnIndex] = ApplyColor(log, "#388e3c");
                                }
                            }
                        }                        
                    }
                }
            }

            foreach (var tmp in dt.GetDataTables(isHtml))
            {

                yield return tmp;
            }


        }

        

        /// <summary>
        /// Reads the same rows as GetDataTables but yields the single built table, with no coloring
        /// and no splitting through dt.GetDataTables.
        /// </summary>
        public override IEnumerable<DataTableEx> GetAuditDataTables(bool isHtml = false)
        {
            if (Entries.Length == 0)
                yield break;

            yield return DataTableExtensions.CreateTableFromRows(Model.Name, ReportModel.ColumnsModel, Entries);


        }

        /// <summary>
        /// Passes the value through ToHtml before wrapping it, so only the div markup itself is
        /// raw.
        /// </summary>
        private static string ApplyColor(string value, string color)
        {
            return "<div style=\"color:" + color + "\">" + value.ToHtml() + "</div>";
        }
        #endregion

                
        #region Replace Tags               
        /// <summary>
        /// Returns false only for the LOG column, whose HTML cells already carry markup from
        /// ApplyColor. Out-of-range indices and all other columns are escaped.
        /// </summary>
        public override bool EscapeHtml(int index, DataTableEx dt)
        {
            if (dt.Columns.Count <= index)
                return true;
            
            if (dt.Columns[index].Key == "LOG")
                return false;
            
            return true;

        }
        #endregion

        #region Processor Runnable

        public override string ReplaceTags(string buf)
        {
            return new TextMessageParser(buf).ReplaceTags(this);
        }

        /// <summary>
        /// Runs the base replacements first, then the log, filter and date-range tags. The Contains
        /// checks avoid building LogsString or FilterName when a tag is absent, and in HTML mode
        /// each value passes through ToHtml.
        /// </summary>
        public override string ReplaceTags(string buf, bool iterateItems, bool isHtml)
        {

            buf = base.ReplaceTags(buf, iterateItems, isHtml);


            if (buf.Contains(DataTableSkus.TAG_LOG))
                buf = buf.Replace(DataTableSkus.TAG_LOG, isHtml ? LogsString.ToHtml() : LogsString);


            if (buf.Contains(DataTableSkus.TAG_FILTER))
                buf = buf.Replace(DataTableSkus.TAG_FILTER, isHtml ? FilterName.ToHtml() : FilterName);


            if (buf.Contains(DataTableSkus.TAG_DATE_RANGE))
                buf = buf.Replace(DataTableSkus.TAG_DATE_RANGE, isHtml ? ReportModel.DateCriteriaModel.ToString().ToHtml() : ReportModel.DateCriteriaModel.ToString());

            return buf;
        }
        #endregion
    }
}
