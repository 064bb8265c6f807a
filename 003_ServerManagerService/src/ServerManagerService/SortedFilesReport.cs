/*
 * Builds a table of the files seen while walking directories, keeping at most ReportModel.Max
 * files ordered by the configured sort column. The base directory walker hands each file to
 * Process, which files it in a sorted list keyed by its sort value. When an add pushes the count
 * above Max, Process trims one record from the end of the order. FinalizeProcess turns the kept
 * files into rows through MyFileInfo.ToRow and adds the table to the action data. It then clears
 * the list, so each finalize starts the next collection from empty.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerService
{
    public class MyFileInfo
    {
        public HostModel HostModel;
        public FileSystemItemModel FileInfo;
        public string Directory;

        public MyFileInfo(HostModel hostModel, FileSystemItemModel fi, string directory)
        {
            HostModel = hostModel;
            FileInfo = fi;
            Directory = directory;
        }

        /// <summary>
        /// Produces one value per table column, in column order, matched by column key. Unknown
        /// keys add null, so the row width always equals the column count.
        /// </summary>
        public object[] ToRow(XPlatformShared.Data.DataTableEx dt)
        {
            List<object> row = new List<object>();
            foreach (XPlatformShared.Data.DataColumnEx n in dt.Columns)
            {
                if (n.Key == "HOST")
                {
                    // The host cell is the HostModel's ToString text.
                    row.Add(HostModel.ToString());
                }
                else if (n.Key == "FILENAME")
                {
                    row.Add(FileInfo.Name);
                }
                else if (n.Key == "DIRECTORY")
                {
                    row.Add(Directory);
                }
                else if (n.Key == "SIZE")
                {
                    row.Add(FileInfo.Size);
                }
                else if (n.Key == "CREATED")
                {
                    row.Add(FileInfo.CreatedTime);
                }
                else if (n.Key == "MODIFIED")
                {
                    row.Add(FileInfo.ModifiedTime);
                }
                else if (n.Key == "ACCESSED")
                {
                    row.Add(FileInfo.LastAccessTime);
                }
                else if (n.Key == "EXTENTION")
                {
                    row.Add(FileInfo.Extention);
                }
                else
                {
                    row.Add(null);
                }
            }
            return row.ToArray();
        }
    }

    public class SortedFilesReport : BaseDirectoryReport<SortedFilesReportModel, DirectoryItemModel>
    {
        enum SortBy { host, directory, fileName, size, created, modfied, accessed, extension }
        /// <summary>
        /// Stays at its default, host, when SortByColumn matches none of the keys below.
        /// </summary>
        SortBy sortBy;

        /// <summary>
        /// Files that share a sort value are grouped under one key, in arrival order. Since sortBy
        /// is fixed per report, all keys are of one type and the list's comparer can order them.
        /// </summary>
        SortedList<object, List<MyFileInfo>> items = new SortedList<object, List<MyFileInfo>>();

        /// <summary>
        /// Creates an empty table action data that FinalizeProcess fills, then maps the configured
        /// sort column name to the enum.
        /// </summary>
        public SortedFilesReport(ReportModel reportModel, DateTime startDateTime, ISenderLogger logger) : base(reportModel, startDateTime, logger)
        {
            // constructor
            ad = new TableReportActionData(reportModel);

            // sortBy
            if (ReportModel.ColumnsModel.SortByColumn == "HOST")
            {
                sortBy = SortBy.host;
            }
            else if (ReportModel.ColumnsModel.SortByColumn == "DIRECTORY")
            {
                sortBy = SortBy.directory;
            }
            else if (ReportModel.ColumnsModel.SortByColumn == "FILENAME")
            {
                sortBy = SortBy.fileName;
            }
            else if (ReportModel.ColumnsModel.SortByColumn == "SIZE")
            {
                sortBy = SortBy.size;
            }
            else if (ReportModel.ColumnsModel.SortByColumn == "CREATED")
            {
                sortBy = SortBy.created;
            }
            else if (ReportModel.ColumnsModel.SortByColumn == "MODIFIED")
            {
                sortBy = SortBy.modfied;
            }
            else if (ReportModel.ColumnsModel.SortByColumn == "ACCESSED")
            {
                sortBy = SortBy.accessed;
            }
            else if (ReportModel.ColumnsModel.SortByColumn == "EXTENTION")
            {
                sortBy = SortBy.extension;
            }
        }

        protected override async Task Process(HostModel hostModel, FileSystemItemModel fi, string directory)
        {
            // SortBy key
            object key = null;
            switch (sortBy)
            {
                case SortBy.host:
                    // The host and directory cases both use the full path (directory, separator,
                    // file name) as the key.
                    key = directory + hostModel.Separator + fi.Name;
                    break;
                case SortBy.directory:
                    key = directory + hostModel.Separator + fi.Name;
                    break;
                case SortBy.fileName:
                    key = fi.Name;
                    break;
                case SortBy.size:
                    key = fi.Size;
                    break;
                case SortBy.created:
                    key = fi.CreatedTime;
                    break;
                case SortBy.modfied:
                    key = fi.ModifiedTime;
                    break;
                case SortBy.accessed:
                    key = fi.LastAccessTime;
                    break;
                case SortBy.extension:
                    key = fi.Extention;
                    break;
            }

            // find 
            List<MyFileInfo> cvs;
            // Adds a new group for an unseen key, or appends to the existing group for that key.
            if (!items.ContainsKey(key))
            {
                cvs = new List<MyFileInfo>();
                items.Add(key, cvs);
            }
            else
            {
                cvs = items[key];
            }
            cvs.Add(new MyFileInfo(hostModel, fi, directory));

            // remove last?
            if (GetRecordCount(items) > ReportModel.Max)
            {

                // Each call adds one record, so at most one needs removing. Ascending drops the
                // last record of the largest key; descending drops the first record of the
                // smallest. For example, with Max 2, ascending, and sizes 5, 1, 3 arriving in that
                // order, the add of 3 makes 3 records and size 5 is dropped, leaving 1 and 3.
                ListSortDirection sortDirection = ReportModel.ColumnsModel.SortDirection;
                KeyValuePair<object, List<MyFileInfo>> last;
                switch (sortDirection)
                {
                    case ListSortDirection.Ascending:
                        last = items.LastOrDefault();
                        last.Value.RemoveAt(last.Value.Count - 1);
                        if (last.Value.Count == 0)
                        {
                            items.Remove(last.Key);
                        }
                        break;
                    case ListSortDirection.Descending:
                        KeyValuePair<object, List<MyFileInfo>> first = items.FirstOrDefault();
                        first.Value.RemoveAt(0);
                        if (first.Value.Count == 0)
                        {
                            items.Remove(first.Key);
                        }
                        break;
                }
            }

            // complete
            await Task.CompletedTask;
            return;
        }

        /// <summary>
        /// Counts records rather than keys, because one key can hold several files; it walks every
        /// group on each added file.
        /// </summary>
        private int GetRecordCount(SortedList<object, List<MyFileInfo>> sortedList)
        {
            int count = 0;
            foreach (KeyValuePair<object, List<MyFileInfo>> n in sortedList)
            {
                count += n.Value.Count;
            }
            return count;
        }

        protected override void FinalizeProcess(HostModel hostModel, string directory)
        {
            // The finally clears the collected files even if building the table throws, so the
            // next collection never inherits them.
            try
            {
                // datatable
                XPlatformShared.Data.DataTableEx dt = CreateDataTable(directory);

                // rows
                foreach (List<MyFileInfo> col in items.Values)
                {
                    foreach (MyFileInfo fi in col)
                    {
                        // Rows are added in ascending key order whatever the SortDirection; in
                        // this file SortDirection only decides which end gets trimmed.
                        dt.AddRow(fi.ToRow(dt));
                    }
                }

                // group
                dt.SortAndOrderByGroups();

                // table
                ad.ContentModel.DataTables.Add(dt);
            }
            finally
            {
                items.Clear();
            }
        }

    }
}
