/*
 * Exposes audits and their comments through the object interface. Each call opens a new audit
 * table from the primary data provider and disposes it before returning. Creates and updates stamp
 * the caller's user name and the current time, and an Id of zero or less picks insert over update.
 * An audit's result data lives apart from the table, in a binary "<id>.audit" file under
 * AuditPath: GetAuditFile reads it, Flag rewrites it, SeriializeOut writes it and Delete removes
 * it. GetAuditTable pages audit rows in blocks of whole days counted back from today.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ServerManagerLibrary;
using ServerManagerService;
using ServerManagerWindowsLibrary;
using XPlatformServer;
using XPlatformShared;
using XPlatformShared.Data;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.Roap;
using XPlatformShared.IO;

public class AuditsObject : ObjectImplementationBase, IAuditsObject {
    /// <summary>
    /// Set by the constructor, so it refers to the most recently constructed instance.
    /// </summary>
    public static AuditsObject Instance;

    private const string OBJECT_NAME = "Audits Object";
    private const string OBJECT_DESC = "Implements audit CRUD.";

    public AuditsObject() : base("0785A26D0C794AB5A8A2A42F0E719428", OBJECT_NAME, OBJECT_DESC) {
        Instance = this;
    }

    [ObjectInterface]
    public AuditItemModel Get_Set(object sender, AuditItemModel model) {
        using (IAuditTable db = AuditTableFactory.Create(DataProvidersObject.Instance.dat.PrimaryModel, this, cts.Token)) {
            Sender rSender = sender as Sender;
            // When sender is not a Sender, as on an internal call, the user name of the server
            // process is used.
            model.UpdatedBy = rSender?.Session.UserName ?? Environment.UserName;
            model.UpdatedAt = DateTime.Now;
            if (model.Id <= 0) {
                // A new record gets identical created and updated stamps.
                model.CreatedBy = model.UpdatedBy;
                model.CreatedAt = model.UpdatedAt;
                model.Id = db.Create(model);
                Log(sender, Level.Information, Resources.CREATED.AppendKvp(Resources.NAME, model.Name));
            } else {
                db.Update(model);
                Log(sender, Level.Information, Resources.UPDATED.AppendKvp(Resources.NAME, model.Name));
            }
        }
        return model;
    }

    [ObjectInterface]
    public void Delete(object sender, AuditItemModel model) {
        using (IAuditTable db = AuditTableFactory.Create(DataProvidersObject.Instance.dat.PrimaryModel, this, cts.Token)) {
            foreach (AuditCommentModel m in db.ReadComments(model.Id)) {
                db.DeleteComment(m.Id);
            }
            db.Delete(model.Id);
        }
        XFile.Delete(GetAuditFlieName(model.Id));
        Log(sender, Level.Information, Resources.DELETED.AppendKvp(Resources.NAME, model.Name));
    }

    [ObjectInterface]
    public AuditItemModel[] Read(object sender, DataTableFilterModel filterModel) {
        Log(sender, Level.Information, Resources.READING);
        using (IAuditTable db = AuditTableFactory.Create(DataProvidersObject.Instance.dat.PrimaryModel, this, cts.Token)) {
            // ToArray forces the whole read to finish while the table is still open.
            return db.Read(filterModel: filterModel).ToArray();
        }
    }

    [ObjectInterface]
    public AuditCommentModel Get_SetComment(object sender, AuditCommentModel model) {
        Log(sender, Level.Information, Resources.SET_COMMENT);
        using (IAuditTable db = AuditTableFactory.Create(DataProvidersObject.Instance.dat.PrimaryModel, this, cts.Token)) {
            Sender rSender = sender as Sender;

            model.UpdatedBy = rSender?.Session.UserName ?? Environment.UserName;
            model.UpdatedAt = DateTime.Now;
            if (model.Id <= 0) {
                model.CreatedBy = model.UpdatedBy;
                model.CreatedAt = model.UpdatedAt;
                model.Id = db.CreateComment(model);
                Log(sender, Level.Information, Resources.CREATED.AppendKvp(Resources.COMMENT, model));
            }
            else {
                db.UpdateComment(model);
                Log(sender, Level.Information, Resources.UPDATED.AppendKvp(Resources.COMMENT, model));
            }
        }
        return model;
    }

    [ObjectInterface]
    public void DeleteComment(object sender, AuditCommentModel model) {
        using (IAuditTable db = AuditTableFactory.Create(DataProvidersObject.Instance.dat.PrimaryModel, this, cts.Token)) {
            db.DeleteComment(model.Id);
        }
        Log(sender, Level.Information, Resources.DELETED.AppendKvp(Resources.COMMENT, model.Comment));
    }

    [ObjectInterface]
    public AuditCommentModel[] ReadComments(object sender, int auditId) {
        Log(sender, Level.Information, Resources.READING);
        using (IAuditTable db = AuditTableFactory.Create(DataProvidersObject.Instance.dat.PrimaryModel, this, cts.Token)) {
            return db.ReadComments(auditId).ToArray();
        }
    }

    [ObjectInterface]
    public AuditReadResponse GetAuditTable(object sender, AuditReaderParams readerParams, bool verbose) {
        Sender session = (Sender)sender;
        try {
            DataProviderModel dataProvider = DataProvidersObject.Instance.dat.PrimaryModel;
            switch (readerParams.PageType) { 
            case LogViewerPageTypes.DAYS_PER_PAGE:
                return ReadDaysPerPage(session, dataProvider, readerParams, verbose);
            default:
                return null;
            }
        } catch (Exception ex) {
            if (verbose) FireCommandProgress(session, Level.Error, ex.Message);
            else Log(session, Level.Error, ex.Message);
            return new AuditReadResponse(ex);
        }
    }

    /// <summary>
    /// Returns the 1-based page holding initialDate, counting back from today's midnight. A date
    /// with zero ticks, or one at or after today's midnight, gives page 1. Example with pageSize 7:
    /// a date 10 days before today gives TotalDays 10, 10 / 7 = 1, so page 2. The int cast drops
    /// part-days, so 3.5 days counts as 3.
    /// </summary>
    public static int GetInitialPage(DateTime initialDate, int pageSize) {
        if (initialDate.Ticks == 0) {
            return 1;
        }
        DateTime now = DateTime.Now;
        DateTime today = new DateTime(now.Year, now.Month, now.Day);
        long diff = today.Ticks - initialDate.Ticks;
        if (diff <= 0) {
            return 1;
        }
        TimeSpan timeDiff = new TimeSpan(diff);
        return 1 + Math.DivRem((int)timeDiff.TotalDays, pageSize, out int remainder);
    }

    /// <summary>
    /// Page 1 runs from midnight XPerPage-1 days ago to the last tick of today, and page n moves
    /// that window back (n-1)*XPerPage days. With XPerPage 7, page 2 runs from midnight 13 days ago
    /// to the last tick of the day 7 days ago. This method can change d.MoveToPage.
    /// </summary>
    private AuditReadResponse ReadDaysPerPage(Sender s, DataProviderModel dataProvider, AuditReaderParams d, bool verbose) {
        AuditReadResponse response = new AuditReadResponse();

        // check to see if start date filter has been applied
        if (d.StartDate.HasValue) {
            // A start date overrides any page the client asked for.
            d.MoveToPage = GetInitialPage(d.StartDate.Value, d.XPerPage);
        }

        List<AuditItemModel> rows = new List<AuditItemModel>();
        int filteredCount = 0;
        int totalEntryCount;

        DateTime now;
        long endTime;
        long startTime;

        // The loop repeats only when AutoAdvance has moved d.MoveToPage; any other pass returns
        // from inside. If cancellation is already requested, an empty response comes back.
        while (rows.Count == 0 && !cts.IsCancellationRequested) {
            now = DateTime.Now;
            now = new DateTime(now.Year, now.Month, now.Day);

            endTime = now.Ticks + TimeSpan.TicksPerDay - 1;
            startTime = endTime + 1 - (d.XPerPage * TimeSpan.TicksPerDay);
            for (int i = 1; i < d.MoveToPage; ++i) {
                startTime -= d.XPerPage * TimeSpan.TicksPerDay;
                endTime -= d.XPerPage * TimeSpan.TicksPerDay;
            }
            DateTime reportLatestDT = new DateTime(endTime);
            DateTime reportOldestDT = new DateTime(startTime);

            bool clear = true;

            totalEntryCount = 0;
            using (IAuditTable repLog = AuditTableFactory.Create(dataProvider, this, cts.Token)) {
                if (verbose) FireCommandProgress(s, Level.Information, Resources.OPENING + "  " + Resources.LOG_REPOSITORY + ": " + repLog.GetConnectionInformation());

                // load the records
                rows.AddRange(repLog.Read(d.FilterModel, reportOldestDT, reportLatestDT));

                // auto advance can only be applied to a read at once operation since
                //  it needs load everything to figure it out
                if (AutoAdvance(s, rows, repLog, d, verbose))
                    continue; // move to the next page checking for data outside the range

                // now figure out how many total pages exist.
                int totalPages = 1;
                // A zero-tick oldest date means no records, which gives one page. Otherwise, with
                // an oldest date 10 days before today's midnight and XPerPage 7, daysago.Days is
                // 10, so 11 / 7 = 1 remainder 4, which gives 2 pages.
                DateTime oldest = repLog.GetOldestDateTime();
                if (oldest.Ticks == 0) {
                    totalPages = 1;
                } else {
                    now = DateTime.Now;
                    now = new DateTime(now.Year, now.Month, now.Day);
                    long lastday = now.Ticks + TimeSpan.TicksPerDay - 1;
                    TimeSpan daysago = new TimeSpan(lastday - oldest.Ticks);
                    totalPages = Math.DivRem(daysago.Days + 1, d.XPerPage, out int rem)
                        + (rem != 0 ? 1 : 0);
                    // Keeps the current page within the total even when a start date or auto
                    // advance points past the oldest record.
                    totalPages = Math.Max(d.MoveToPage, totalPages);
                }

                if (verbose) FireCommandProgress(s, Level.Information, Resources.READ_COMPLETE + "  " + Resources.CURRENT_PAGE + ": " + d.MoveToPage + "  " + Resources.COUNT + ": " + totalEntryCount + "  " + Resources.TOTAL_PAGES + ": " + totalPages);

                response.State = LogReaderStates.READ_COMPLETED;
                response.PageLatestDT = reportLatestDT;
                response.PageOldestDT = reportOldestDT;
                response.CurrentPage = (ushort)d.MoveToPage;
                response.TotalPages = (ushort)totalPages;
                response.Clear = clear;
                response.AutoAdvance = d.AutoAdvance;
                response.TotalEntryCount = totalEntryCount;
                response.FilteredCount = filteredCount;

                response.Rows = rows;
                return response;
            }
        }
        return response;
    }

    /// <summary>
    /// Acts only when the page read came back empty and the client asked for auto advance. It
    /// computes the page holding GetLastEntry's CreatedAt, counted from the last tick of today.
    /// Example with XPerPage 7: an entry at noon 20 days ago gives Days 20, and (20 + 7) / 7 = 3,
    /// so page 3. It moves only to a higher page number, so the read loop cannot bounce between
    /// pages. Returning true makes the caller read again.
    /// </summary>
    private bool AutoAdvance(Sender sender, List<AuditItemModel> itemsToAdd, IAuditTable repLog, AuditReaderParams d, bool verbose) {
        if (itemsToAdd.Count == 0 && d.AutoAdvance) {
            AuditItemModel arm = repLog.GetLastEntry();
            if (arm != null) {
                DateTime now = DateTime.Now;
                now = new DateTime(now.Year, now.Month, now.Day);
                long endTime = now.Ticks + TimeSpan.TicksPerDay - 1;
                TimeSpan diff = new TimeSpan(endTime - arm.CreatedAt.Ticks);
                int totalPages = (diff.Days + d.XPerPage) / d.XPerPage;
                if (d.MoveToPage < totalPages) {
                    d.MoveToPage = totalPages;
                    if (verbose)
                        FireCommandProgress(sender, Level.Information, Resources.NO_ENTRIES_FOUND + "  " + Resources.LOG_REPOSITORY_AUTO_ADVANCING);
                    return true;
                }
            }
        }
        return false;
    }

    [ObjectInterface]
    public AuditFileModel GetAuditFile(object sender, int id) {
        // When the file is missing, an empty model is returned rather than an error.
        string filename = Path.Combine(AuditPath, $"{id}.audit");
        if (!File.Exists(filename)) {
            return new AuditFileModel();
        }
        using (FileStream fs = File.OpenRead(filename)) {
            using (BinaryReader br = new BinaryReader(fs)) {
                return new AuditFileModel(br);
            }
        }
    }

    [ObjectInterface]
    public void Flag(object sender, int auditId, int tableIndex, int[] auditItemIds, byte flag) {
        string filename = GetAuditFlieName(auditId);
        AuditFileModel auditFile;
        using (FileStream fs = File.OpenRead(filename)) {
            using (BinaryReader br = new BinaryReader(fs)) {
                auditFile = new AuditFileModel(br);
            }
        }
        // Sanity bounds check
        if (tableIndex >= 0 && tableIndex < auditFile.DataTables?.Count) {
            // Get the result tables in the audit file
            XPlatformShared.Data.DataTableEx dataTable = auditFile.DataTables[tableIndex];
            // A null DataTables makes the bound comparison false, so nothing is flagged, though
            // the file is still rewritten.
            XPlatformShared.Data.DataColumnEx dataColumn = dataTable.GetColumnFromKey("FLAG");
            // Returning here leaves the file untouched.
            if (dataColumn == null) return; // If the flag column doesn't exist, don't proceed

            // Get rows
            for (int i = 0; i < dataTable.Rows.Count; ++i) {
                // Compare IDs provided with the row's ID.
                foreach (int auditItemId in auditItemIds) {
                    if (dataTable.Rows[i].Id == auditItemId) dataTable.Rows[i].Cells[dataColumn.Index] = (FlagTypes)flag;
                }
            }
        }
        // Remove old audit file
        File.Delete(filename);
        // Write audit file
        using (FileStream fs = File.OpenWrite(filename)) {
            // The file was deleted first because OpenWrite does not truncate, so a shorter new
            // file would otherwise keep trailing bytes of the old one.
            using (BinaryWriter bw = new BinaryWriter(fs)) {
                auditFile.SerializeOut(bw);
            }
        }
    }

    /// <summary>
    /// Builds the same path that GetAuditFile and SeriializeOut use.
    /// </summary>
    public string GetAuditFlieName(int auditId) {
        return Path.Combine(AuditPath, $"{auditId}.audit");
    }

    public string AuditPath {
        get {
            // Uses the audit provider's path only when its type model is a file-system model. A
            // null AuditModel or any other provider type falls back to CBPath.DefaultAuditPath,
            // and the value is worked out afresh on each access.
            FileSystemDataProviderModel pModel = DataProvidersObject.Instance.dat.AuditModel?.TypeModel as FileSystemDataProviderModel;
            if (pModel != null) return pModel.Path;
            else return CBPath.DefaultAuditPath;
        }
    }

    /// <summary>
    /// The file is named after m.Id, so the audit needs its assigned Id first, for example from
    /// Get_Set. File.Create truncates any existing file, so this replaces earlier content.
    /// </summary>
    public void SeriializeOut(AuditItemModel m, AuditFileModel fileModel) {
        string path = AuditPath;
        if (!Directory.Exists(path)) {
            Directory.CreateDirectory(path);
        }
        path = Path.Combine(path, $"{m.Id}.audit");
        using (FileStream fs = File.Create(path)) {
            using (BinaryWriter bw = new BinaryWriter(fs)) {
                fileModel.SerializeOut(bw);
            }
        }
    }
}
