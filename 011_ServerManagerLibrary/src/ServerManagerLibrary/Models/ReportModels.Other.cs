/*
 * Holds the settings of the folder, duplicate-file, sorted-file, host inventory and summary
 * reports, and the lines a host inventory report produces, each written to and read back from a
 * binary stream. Every SerializeIn reads its fields in the same order its SerializeOut writes
 * them, after the base class's fields, so a field added or moved must change in both methods
 * together, and a subclass's fields follow its base's. An inventory line is built from the
 * report's column flags: each enabled flag appends one value, so Values lines up with the shown
 * columns only while both follow the same flag order. Lists of lines are stored behind an Int32
 * count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A report over folders of the assigned hosts: the folders (ItemModels), the columns and
    /// their sort, and whether a missing folder is an error.
    /// </summary>
    [Serializable]
    public abstract class BaseDirectorySystemReportModel<IM> : BaseReportTypeModel where IM : DirectoryItemModel
    {
        public ListModel<IM> ItemModels { get; set; } = new ListModel<IM>();
        public ColumnsModel ColumnsModel { get; set; } = new ColumnsModel();
        public bool IgnoreFileSystemNotFoundErrors { get; set; }

        protected BaseDirectorySystemReportModel() { }
        protected BaseDirectorySystemReportModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// Stream layout is base fields, then the item list, then the columns, then the not-found
        /// flag; derived reports read their own fields after this call returns, so this order fixes
        /// where theirs begin.
        /// </summary>
        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ItemModels = new ListModel<IM>(br);
            ColumnsModel = new ColumnsModel(br);
            IgnoreFileSystemNotFoundErrors = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            ItemModels.SerializeOut(bw);
            ColumnsModel.SerializeOut(bw);
            bw.Write(IgnoreFileSystemNotFoundErrors);
        }
    }

    /// <summary>Files that are the same by the properties chosen (name, size, modified date, contents hash).</summary>
    [Serializable]
    public class DuplicateFilesReportModel : BaseDirectorySystemReportModel<DirectoryItemModel>
    {
        /// <summary>
        /// Name and size are matched by default; modified date and contents hash stay off until
        /// chosen.
        /// </summary>
        public bool MatchName { get; set; } = true;
        public bool MatchSize { get; set; } = true;
        public bool MatchModifiedDate { get; set; }
        public bool MatchContentsHash { get; set; }

        public DuplicateFilesReportModel() { }
        public DuplicateFilesReportModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// Reads the four match flags in the order name, size, modified date, hash, which is the
        /// order SerializeOut writes them.
        /// </summary>
        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            MatchName = br.ReadBoolean();
            MatchSize = br.ReadBoolean();
            MatchModifiedDate = br.ReadBoolean();
            MatchContentsHash = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(MatchName);
            bw.Write(MatchSize);
            bw.Write(MatchModifiedDate);
            bw.Write(MatchContentsHash);
        }
    }

    /// <summary>The files sorted by the sort column (largest, oldest, ...), at most Max of them.</summary>
    [Serializable]
    public class SortedFilesReportModel : BaseDirectorySystemReportModel<DirectoryItemModel>
    {
        /// <summary>
        /// Defaults to 100 files and is stored as an unsigned 32-bit value after the base directory
        /// report's fields.
        /// </summary>
        public uint Max { get; set; } = 100;

        public SortedFilesReportModel() { }
        public SortedFilesReportModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Max = br.ReadUInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Max);
        }
    }

    /// <summary>
    /// The inventory of the assigned hosts: the columns shown (one flag each), and whether info or
    /// error results are left out.
    /// </summary>
    [Serializable]
    public class HostInventoryReportModel : BaseReportTypeModel
    {
        public bool StatusImage { get; set; } = true;
        public bool Status { get; set; } = true;
        public bool Host { get; set; } = true;
        public bool OSVersion { get; set; } = true;
        public bool OSBuildNumber { get; set; } = true;
        public bool MacAddress { get; set; }
        public bool LocalIp { get; set; } = true;
        public bool RemoteIp { get; set; }
        public bool Locale { get; set; }
        public bool Architecture { get; set; } = true;
        public bool Cores { get; set; } = true;
        public bool ClockSpeed { get; set; }
        public bool Memory { get; set; } = true;
        public bool ClientProduct { get; set; }
        public bool ClientVersion { get; set; }
        public bool LastConnection { get; set; }
        public bool LastInventory { get; set; } = true;
        public bool Message { get; set; } = true;
        public bool HideInfoResults { get; set; }
        public bool HideErrorResults { get; set; }
        /// <summary>The console's host inventory grid shows the number of templates of each host; it is the console's own choice (its HostSummaryColumns setting), not stored with the report.</summary>
        public bool TemplateCount { get; set; }

        public HostInventoryReportModel() { }
        public HostInventoryReportModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// Lists the 20 stored flags in stream order; SerializeIn assigns f[0] to f[19] in this
        /// same order, so a flag added here must also get an index there. TemplateCount is not in
        /// the list and so is not stored.
        /// </summary>
        private bool[] Flags => new[] { StatusImage, Status, Host, OSVersion, OSBuildNumber, MacAddress, LocalIp, RemoteIp, Locale, Architecture, Cores, ClockSpeed, Memory, ClientProduct, ClientVersion, LastConnection, LastInventory, Message, HideInfoResults, HideErrorResults };

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            // Reads exactly 20 booleans; a stream written with a different number of flags would
            // move every field read after them.
            var f = new bool[20];
            for (var i = 0; i < f.Length; i++) f[i] = br.ReadBoolean();
            StatusImage = f[0]; Status = f[1]; Host = f[2]; OSVersion = f[3]; OSBuildNumber = f[4]; MacAddress = f[5]; LocalIp = f[6]; RemoteIp = f[7];
            Locale = f[8]; Architecture = f[9]; Cores = f[10]; ClockSpeed = f[11]; Memory = f[12]; ClientProduct = f[13]; ClientVersion = f[14];
            LastConnection = f[15]; LastInventory = f[16]; Message = f[17]; HideInfoResults = f[18]; HideErrorResults = f[19];
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            foreach (var flag in Flags) bw.Write(flag);
        }
    }

    /// <summary>
    /// One host's line of an inventory report: the host, its monitor status, its inventory, and
    /// the values of the columns the report shows, in the report's column order.
    /// </summary>
    [Serializable]
    public class HostInventoryReportResultModel : BaseModel
    {
        public HostModel Host { get; set; }
        public MonitorStatusModel Status { get; set; } = new MonitorStatusModel();
        public HostInventoryModel Inventory { get; set; }
        public List<object> Values { get; set; } = new List<object>();

        public HostInventoryReportResultModel() { }
        public HostInventoryReportResultModel(BinaryReader br) : base(br) { }

        public HostInventoryReportResultModel(HostInventoryReportModel typeModel, HostModel host, MonitorStatusModel status, HostInventoryModel inventory)
        {
            Host = host;
            // A null status is replaced so that State and Message can be read below without
            // checks; the inventory may stay null, and every value taken from it is then null.
            Status = status ?? new MonitorStatusModel();
            Inventory = inventory;
            var cpu = inventory?.CpuMonitorRM;
            var memory = inventory?.MemoryMonitorRM;
            // Each enabled flag appends one cell, in flag order, so a column's cell sits at that
            // column's position among the enabled ones; StatusImage and Status both append the
            // state's name.
            if (typeModel.StatusImage) Values.Add(Status.State.ToString());
            if (typeModel.Status) Values.Add(Status.State.ToString());
            if (typeModel.Host) Values.Add(host?.Name);
            if (typeModel.OSVersion) Values.Add(inventory?.OSVersion);
            if (typeModel.OSBuildNumber) Values.Add(inventory?.OSBulidNumber);
            if (typeModel.MacAddress) Values.Add(inventory?.MacAddress);
            if (typeModel.LocalIp) Values.Add(inventory?.LocalIp);
            if (typeModel.RemoteIp) Values.Add(inventory?.RemoteIp);
            if (typeModel.Locale) Values.Add(inventory?.Locale);
            if (typeModel.Architecture) Values.Add(cpu?.Architecture);
            // Cores is boxed as an int, or null without a CPU result; the cast to object gives
            // both branches one type.
            if (typeModel.Cores) Values.Add(cpu == null ? (object)null : (int)cpu.NumberOfCores);
            if (typeModel.ClockSpeed) Values.Add(cpu == null ? null : cpu.MaxClockSpeed + " MHz");
            // Total is divided by 1024 * 1024 and given a suffix, e.g. a Total of 8,589,934,592
            // gives "8192 MB".
            if (typeModel.Memory) Values.Add(memory == null ? null : (memory.Total / (1024 * 1024)) + " MB");
            // These three columns get a null cell whenever enabled, which keeps every later cell
            // at its column's position.
            if (typeModel.ClientProduct) Values.Add(null);
            if (typeModel.ClientVersion) Values.Add(null);
            if (typeModel.LastConnection) Values.Add(null);
            // Uses the status argument, not the Status property, so a null status gives a null
            // cell here even though Status was replaced above.
            if (typeModel.LastInventory) Values.Add(status?.LastTimeExecuted);
            if (typeModel.Message) Values.Add(Status.Message);
        }

        /// <summary>
        /// 0 when no host is set.
        /// </summary>
        public uint HostId => Host?.Id ?? 0;
        /// <summary>The inventory monitor's last result.</summary>
        public BaseResultModel ResultModel => Status.SResultModel?.ResultModel ?? new ResultModel { State = Status.State };

        /// <summary>
        /// Returns the Values list itself, not a copy.
        /// </summary>
        public IEnumerable<object> ToRow() => Values;

        /// <summary>
        /// Host and Inventory each carry a presence marker read by ReadNullableSerializable; Values
        /// come back as strings, so after a round trip a cell that held an int reads as its text
        /// and a null reads as an empty string.
        /// </summary>
        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Host = (HostModel)br.ReadNullableSerializable();
            Status = new MonitorStatusModel(br);
            Inventory = (HostInventoryModel)br.ReadNullableSerializable();
            Values = br.ReadStrings().Select(s => (object)s).ToList();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteNullableSerializable(Host);
            Status.SerializeOut(bw);
            bw.WriteNullableSerializable(Inventory);
            // Each value is written as its ToString text and null as an empty string, so the types
            // of the cells are not kept.
            bw.Write(Values.Select(v => v?.ToString() ?? string.Empty).ToArray());
        }
    }

    /// <summary>
    /// The lines of a host inventory report, stored as an Int32 count followed by each line in
    /// turn.
    /// </summary>
    [Serializable]
    public class HostInventoryReportContentModel : BaseModel
    {
        public List<HostInventoryReportResultModel> ResultModels { get; set; } = new List<HostInventoryReportResultModel>();

        public HostInventoryReportContentModel() { }
        public HostInventoryReportContentModel(BinaryReader br) : base(br) { }
        /// <summary>
        /// Keeps the given list itself as ResultModels.
        /// </summary>
        public HostInventoryReportContentModel(List<HostInventoryReportResultModel> resultModels) { ResultModels = resultModels; }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            var count = br.ReadInt32();
            ResultModels = new List<HostInventoryReportResultModel>();
            for (var i = 0; i < count; i++) ResultModels.Add(new HostInventoryReportResultModel(br));
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(ResultModels.Count);
            foreach (var resultModel in ResultModels) resultModel.SerializeOut(bw);
        }
    }
}

namespace ServerManagerLibrary
{
    /// <summary>How a summary report groups its monitors.</summary>
    public enum SummaryReportGroupByTypes : byte
    {
        Host = 0,
        Template = 1,
        TemplateType = 2,
    }

    /// <summary>
    /// The status of the monitors of the templates (and template groups) chosen on the assigned
    /// hosts, grouped; Execute runs them first. One flag per column shown.
    /// </summary>
    [Serializable]
    public partial class SummaryReportModel : BaseReportTypeModel
    {
        public bool Execute { get; set; }
        public SummaryReportGroupByTypes GroupBy { get; set; }
        public FkIdsModel TemplatesModel { get; set; } = new FkIdsModel();
        public FkIdsModel TemplateGroupsModel { get; set; } = new FkIdsModel();
        public bool HideInfoResults { get; set; }
        public bool HideErrorResults { get; set; }
        public bool StatusImage { get; set; } = true;
        public bool Status { get; set; } = true;
        public bool Host { get; set; } = true;
        public bool Template { get; set; } = true;
        public bool IsRunning { get; set; }
        public bool LastTime { get; set; } = true;
        public bool NextTime { get; set; }
        public bool Duration { get; set; }
        public bool Message { get; set; } = true;
        public bool TriggerMessage { get; set; }

        public SummaryReportModel() { }
        public SummaryReportModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// The 12 display flags in stream order; SerializeIn maps f[0] to f[11] in this order, so
        /// both must change together. Execute, GroupBy and the two id lists are written before
        /// them.
        /// </summary>
        private bool[] Flags => new[] { HideInfoResults, HideErrorResults, StatusImage, Status, Host, Template, IsRunning, LastTime, NextTime, Duration, Message, TriggerMessage };

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Execute = br.ReadBoolean();
            // GroupBy is stored as one byte, the enum's underlying type.
            GroupBy = (SummaryReportGroupByTypes)br.ReadByte();
            TemplatesModel = new FkIdsModel(br);
            TemplateGroupsModel = new FkIdsModel(br);
            var f = new bool[12];
            for (var i = 0; i < f.Length; i++) f[i] = br.ReadBoolean();
            HideInfoResults = f[0]; HideErrorResults = f[1]; StatusImage = f[2]; Status = f[3]; Host = f[4]; Template = f[5];
            IsRunning = f[6]; LastTime = f[7]; NextTime = f[8]; Duration = f[9]; Message = f[10]; TriggerMessage = f[11];
            // The per-type column options come last; the property is declared with
            // GetTemplateOptionsModel in ReportModels.Summary.cs.
            TemplateOptionsModels = new ListModel<SummaryReportGroupOptionsModel>(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Execute);
            bw.Write((byte)GroupBy);
            TemplatesModel.SerializeOut(bw);
            TemplateGroupsModel.SerializeOut(bw);
            foreach (var flag in Flags) bw.Write(flag);
            TemplateOptionsModels.SerializeOut(bw);
        }
    }
}
