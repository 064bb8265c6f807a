using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ServerManagerLibrary.LogRepository.FileSystem;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A Microsoft Graph audit log (directory audits, sign-ins or risk events) that a template
    /// reads, with the columns shown and the filters it matches entries against.
    /// </summary>
    [Serializable]
    public class GraphAuditLogMonitorBaseItemModel : NameItemModel, ILogMonitorItemModel
    {
        public GraphAuditLogTypes Type { get; set; }
        public bool Enabled { get; set; } = true;
        public ColumnsModel ColumnsModel { get; set; } = new ColumnsModel();
        public ListModel<FilterActionModel> FilterActionModels { get; set; } = new ListModel<FilterActionModel>();
        public List<FilterActionModel> GetFilterActionModels(FilterModel filterModel, FilterModel proximityFilterModel) => LogMonitorItemModelHelper.GetFilterActionModels(FilterActionModels, filterModel, proximityFilterModel);
        public FilterActionModel GetFilterActionModel(FilterActionModel model) => LogMonitorItemModelHelper.GetFilterActionModel(FilterActionModels, model);

        public GraphAuditLogMonitorBaseItemModel() { }
        public GraphAuditLogMonitorBaseItemModel(BinaryReader br) : base(br) { }

        public GraphAuditLogMonitorBaseItemModel(GraphAuditLogTypes type) : base(type.ToString())
        {
            Type = type;
            ColumnsModel = GetDefaultColumns(type);
        }

        /// <summary>The columns a log of the type has unless the template sets others.</summary>
        public static ColumnsModel GetDefaultColumns(GraphAuditLogTypes type)
        {
            return new ColumnsModel();
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Type = (GraphAuditLogTypes)br.ReadByte();
            Enabled = br.ReadBoolean();
            ColumnsModel = new ColumnsModel(br);
            FilterActionModels = new ListModel<FilterActionModel>(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((byte)Type);
            bw.Write(Enabled);
            ColumnsModel.SerializeOut(bw);
            FilterActionModels.SerializeOut(bw);
        }
    }

    /// <summary>A Graph audit log watched by a monitor template.</summary>
    [Serializable]
    public class GraphAuditLogMonitorItemModel : GraphAuditLogMonitorBaseItemModel
    {
        public GraphAuditLogMonitorItemModel() { }
        public GraphAuditLogMonitorItemModel(BinaryReader br) : base(br) { }
        public GraphAuditLogMonitorItemModel(GraphAuditLogTypes type) : base(type) { }
    }

    /// <summary>
    /// A Graph audit log collected into the repository: the filter an entry has to pass (0: none),
    /// how many days the first download goes back, and the retention templates that cap it.
    /// </summary>
    [Serializable]
    public class GraphAuditLogConsolidationItemModel : GraphAuditLogMonitorBaseItemModel
    {
        public uint FilterId { get; set; }
        public ushort InitialDownloadDays { get; set; } = 7;
        public FkIdsModel RetentionIds { get; set; } = new FkIdsModel();

        public GraphAuditLogConsolidationItemModel() { }
        public GraphAuditLogConsolidationItemModel(BinaryReader br) : base(br) { }
        public GraphAuditLogConsolidationItemModel(GraphAuditLogTypes type) : base(type) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            FilterId = br.ReadUInt32();
            InitialDownloadDays = br.ReadUInt16();
            RetentionIds = new FkIdsModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(FilterId);
            bw.Write(InitialDownloadDays);
            RetentionIds.SerializeOut(bw);
        }
    }

    /// <summary>
    /// The Azure AD application a Graph template signs in with.
    /// </summary>
    [Serializable]
    public abstract class BaseGraphAuditLogModel : BaseModel
    {
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }

        protected BaseGraphAuditLogModel() { }
        protected BaseGraphAuditLogModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            TenantId = br.ReadString();
            ClientId = br.ReadString();
            ClientSecret = CryptographyCommands.Decrypt(br.ReadString());
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(TenantId);
            bw.WriteString(ClientId);
            bw.WriteString(CryptographyCommands.Encrypt(ClientSecret));
        }
    }

    /// <summary>
    /// Watches Graph audit logs for entries that match the filters.
    /// </summary>
    [Serializable]
    public class GraphAuditLogMonitorModel : BaseGraphAuditLogModel
    {
        public ListModel<GraphAuditLogMonitorItemModel> ItemModels { get; set; } = new ListModel<GraphAuditLogMonitorItemModel>();

        public GraphAuditLogMonitorModel() { }
        public GraphAuditLogMonitorModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ItemModels = new ListModel<GraphAuditLogMonitorItemModel>(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            ItemModels.SerializeOut(bw);
        }
    }

    /// <summary>
    /// Collects the three Graph audit logs of a tenant into the repository under the name Host.
    /// </summary>
    [Serializable]
    public class GraphAuditLogConsolidationModel : BaseGraphAuditLogModel
    {
        public string Host { get; set; }
        public GraphAuditLogConsolidationItemModel AuditLogsModel { get; set; } = new GraphAuditLogConsolidationItemModel(GraphAuditLogTypes.DirectoryAudit);
        public GraphAuditLogConsolidationItemModel SignInsModel { get; set; } = new GraphAuditLogConsolidationItemModel(GraphAuditLogTypes.SignInAudit);
        public GraphAuditLogConsolidationItemModel IdentityRiskModel { get; set; } = new GraphAuditLogConsolidationItemModel(GraphAuditLogTypes.RiskEvents);

        public GraphAuditLogConsolidationModel() { }
        public GraphAuditLogConsolidationModel(BinaryReader br) : base(br) { }

        public GraphAuditLogConsolidationItemModel[] ItemModels => new[] { AuditLogsModel, SignInsModel, IdentityRiskModel };

        /// <summary>Whether one of its enabled logs has the name, regardless of case.</summary>
        public bool ContainsLog(string log) => ItemModels.Any(i => i.Enabled && string.Equals(i.Name, log, StringComparison.OrdinalIgnoreCase));

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Host = br.ReadString();
            AuditLogsModel = new GraphAuditLogConsolidationItemModel(br);
            SignInsModel = new GraphAuditLogConsolidationItemModel(br);
            IdentityRiskModel = new GraphAuditLogConsolidationItemModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Host);
            AuditLogsModel.SerializeOut(bw);
            SignInsModel.SerializeOut(bw);
            IdentityRiskModel.SerializeOut(bw);
        }
    }

    /// <summary>
    /// What a Graph audit log download did with one log: the counters of EventLogConsolidation,
    /// the message of its trigger, and the newest entries kept to find duplicates in the next
    /// download.
    /// </summary>
    [Serializable]
    public class GraphAuditLogConsolidationItemResultModel : EventLogConsolidationItemResultModel
    {
        public GraphAuditLogTypes Type { get; set; }
        /// <summary>The newest entries kept (newest first) to find duplicates in the next download.</summary>
        public new List<GraphAuditLogEntry> LastEntries { get; set; }

        public GraphAuditLogConsolidationItemResultModel() { }
        public GraphAuditLogConsolidationItemResultModel(BinaryReader br) : base(br) { }
        public GraphAuditLogConsolidationItemResultModel(string log) : base(log) { }

        public GraphAuditLogConsolidationItemResultModel(string log, ResultState state, string message) : base(log)
        {
            State = state;
            Message = message;
        }

        /// <summary>
        /// Keeps the entry as the newest (element 0); the oldest beyond MAX_LAST_ENTRIES are
        /// dropped.
        /// </summary>
        public void AddToLatestEntryList(GraphAuditLogEntry entry)
        {
            LastEntries = LastEntries ?? new List<GraphAuditLogEntry>();
            LastEntries.Insert(0, entry);
            if (LastEntries.Count > MAX_LAST_ENTRIES)
                LastEntries.RemoveRange(MAX_LAST_ENTRIES, LastEntries.Count - MAX_LAST_ENTRIES);
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Type = (GraphAuditLogTypes)br.ReadByte();
            LastEntries = null;
            var count = br.ReadInt32();
            if (count >= 0)
            {
                LastEntries = new List<GraphAuditLogEntry>();
                for (int i = 0; i < count; i++)
                    LastEntries.Add(new GraphAuditLogEntry(Type, GLFVersion.Version7, br));
            }
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((byte)Type);
            bw.Write(LastEntries?.Count ?? -1);
            if (LastEntries != null)
            {
                foreach (var entry in LastEntries)
                    entry.SerializeOut(bw);
            }
        }
    }

    /// <summary>
    /// What the Graph audit log monitor did with one log.
    /// </summary>
    [Serializable]
    public class GraphAuditLogMonitorItemResultModel : GraphAuditLogConsolidationItemResultModel
    {
        public GraphAuditLogMonitorItemResultModel() { }
        public GraphAuditLogMonitorItemResultModel(BinaryReader br) : base(br) { }
        public GraphAuditLogMonitorItemResultModel(string log) : base(log) { }
        public GraphAuditLogMonitorItemResultModel(string log, ResultState state, string message) : base(log, state, message) { }
    }
}
