using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// What an event log filter matches: event ids, sources and users (comma-separated lists,
    /// empty for any) and the levels it takes.
    /// </summary>
    [Serializable]
    public class EventLogFilterCriteriaModel : BaseFilterCriteriaModel
    {
        public string Events { get; set; } = string.Empty;
        public string Sources { get; set; } = string.Empty;
        public string Users { get; set; } = string.Empty;
        public bool Error { get; set; }
        public bool Warning { get; set; }
        public bool Info { get; set; }
        public bool SuccessAudit { get; set; }
        public bool FailureAudit { get; set; }
        /// <summary>With Exclude, the events, sources and users listed are the ones dropped.</summary>
        public FilterVisibiliyTypes Visibility { get; set; }
        /// <summary>Made here, not read from a file.</summary>
        public bool IsNew { get; set; }

        public EventLogFilterCriteriaModel() { }
        public EventLogFilterCriteriaModel(BinaryReader br) : base(br) { }
        public EventLogFilterCriteriaModel(bool isNew) { IsNew = isNew; }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Events = br.ReadString();
            Sources = br.ReadString();
            Users = br.ReadString();
            Error = br.ReadBoolean();
            Warning = br.ReadBoolean();
            Info = br.ReadBoolean();
            SuccessAudit = br.ReadBoolean();
            FailureAudit = br.ReadBoolean();
            Visibility = (FilterVisibiliyTypes)br.ReadByte();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Events);
            bw.WriteString(Sources);
            bw.WriteString(Users);
            bw.Write(Error);
            bw.Write(Warning);
            bw.Write(Info);
            bw.Write(SuccessAudit);
            bw.Write(FailureAudit);
            bw.Write((byte)Visibility);
        }
    }
}
