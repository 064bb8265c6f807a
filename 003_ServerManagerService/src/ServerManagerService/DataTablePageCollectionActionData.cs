/*
 * Action data for one page of log-viewer or table content, always created in the completed state.
 * SimpleMetaData describes the page with its name, counts, paging and a generation time, with
 * fields that vary by page type. GetDataTables exposes the wrapped table's data tables, and
 * ReplaceTags fills tags through the base class before filling {NAME} from the table.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using XPlatformShared.Data;

namespace ServerManagerService
{
    /// <summary>
    /// Keeps references to the table and page collection model given to the constructor; both are
    /// read again on every metadata or tag request.
    /// </summary>
    public class DataTablePageCollectionActionData : ActionData
    {

        DataTableEx dataTable;
        PageCollectionModel pageCollectionModel;

        public DataTablePageCollectionActionData(DataTableEx dataTable, PageCollectionModel pageCollectionModel) : base(ExecutableState.Completed) {
            this.dataTable = dataTable;
            this.pageCollectionModel = pageCollectionModel;     
        }

        /// <summary>
        /// Rebuilt on each read, so GENERATED_AT is the time of that read.
        /// </summary>
        protected override Dictionary<string, object> SimpleMetaData
        {
            get
            {
                DateTime? dtl = pageCollectionModel.PageLatestDT;
                DateTime? dto = pageCollectionModel.PageOldestDT;

                switch (pageCollectionModel.PageType)
                {
                    case LogViewerPageTypes.TableEntries:
                        {
                            // A missing or zero latest or oldest date leaves the date out
                            // entirely.
                            if (!dtl.HasValue || dtl.Value.Ticks == 0 || !dto.HasValue || dto.Value.Ticks == 0)
                            {
                                return new Dictionary<string, object>(){
                                    { Resources.NAME, pageCollectionModel.Name},
                                    { Resources.COUNT, dataTable.Rows.Count},
                                    { Resources.FILTERED, pageCollectionModel.FilteredCount},
                                    { Resources.PAGE, pageCollectionModel.CurrentPage},
                                    { Resources.TOTAL_PAGES, pageCollectionModel.TotalPages},
                                    { Resources.GENERATED_AT, DateTime.Now},
                                };

                            }

                            // Example: latest on day 12 and oldest on day 5 is 7 days, under 10,
                            // so only the latest date is shown; a 14-day span shows the range
                            // latest - oldest. A latest date before the oldest gives a negative
                            // span and also takes the single-date branch.
                            if (( ((DateTime)dtl).Ticks - ((DateTime)dto).Ticks) < TimeSpan.TicksPerDay * 10)
                            {
                                return new Dictionary<string, object>(){
                                    { Resources.NAME, pageCollectionModel.Name},
                                    { Resources.COUNT, dataTable.Rows.Count},
                                    { Resources.FILTERED, pageCollectionModel.FilteredCount},
                                    { Resources.PAGE, pageCollectionModel.CurrentPage},
                                    { Resources.TOTAL_PAGES, pageCollectionModel.TotalPages},
                                    { Resources.DATE, ((DateTime)dtl).ToShortDateString()},
                                    { Resources.GENERATED_AT, DateTime.Now},
                                };

                            }
                            else
                            {
                                return new Dictionary<string, object>(){
                                    { Resources.NAME, pageCollectionModel.Name},
                                    { Resources.COUNT, dataTable.Rows.Count},
                                    { Resources.FILTERED, pageCollectionModel.FilteredCount},
                                    { Resources.PAGE, pageCollectionModel.CurrentPage},
                                    { Resources.TOTAL_PAGES, pageCollectionModel.TotalPages},
                                    { Resources.DATE_RANGE, ((DateTime)dtl).ToShortDateString() + " - " + ((DateTime)dto).ToShortDateString()},
                                    { Resources.GENERATED_AT, DateTime.Now},
                                };

                            }


                        }
                    // Text logs show a position range, latest - oldest, instead of dates.
                    case LogViewerPageTypes.TextLog:
                        {
                            return new Dictionary<string, object>(){
                                    { Resources.NAME, pageCollectionModel.Name},
                                    { Resources.COUNT, dataTable.Rows.Count},
                                    { Resources.FILTERED, pageCollectionModel.FilteredCount},
                                    { Resources.PAGE, pageCollectionModel.CurrentPage},
                                    { Resources.TOTAL_PAGES, pageCollectionModel.TotalPages},
                                    { Resources.RANGE, String.Format("{0} - {1}", pageCollectionModel.PageLatestPosition, pageCollectionModel.PageOldestPosition)},
                                    { Resources.GENERATED_AT, DateTime.Now},
                                };
                        }
                    // Other page types report row and total counts as integer strings and carry no
                    // paging fields.
                    default:
                        {
                            return new Dictionary<string, object>(){
                                { Resources.NAME, pageCollectionModel.Name},
                                { Resources.ROWS, dataTable.Rows.Count.ToIntegerString()},
                                { Resources.TOTAL_COUNT, pageCollectionModel.TotalEntryCount.ToIntegerString()},
                                { Resources.GENERATED_AT, DateTime.Now},
                            };

                        }
                }

            }
        }


        /// <summary>
        /// Deferred through yield, so the wrapped table's GetDataTables runs only when the caller
        /// enumerates.
        /// </summary>
        public override IEnumerable<DataTableEx> GetDataTables(bool isHtml = false)
        {
            foreach (var dt in dataTable.GetDataTables(isHtml))
            {
                yield return dt;
            }
        }


        public override string ReplaceTags(string buf, bool iterateItems, bool isHtml)
        {
            // Null input returns null without calling the base class.
            if (buf == null) { return null; }

            //horribly ordered perhaps
            //but actiondata tags use simple data buttag does not (yet) support simple data values
            buf = base.ReplaceTags(buf, iterateItems, isHtml);

            //patch this
            if (buf.Contains("{NAME}"))
            {
                // After the base pass, any {NAME} still left in the text is set to the DataTable's
                // TableName rather than the page collection's Name.
                buf = buf.Replace("{NAME}", dataTable.TableName);                
            }

            return buf;
        }




    }
}
