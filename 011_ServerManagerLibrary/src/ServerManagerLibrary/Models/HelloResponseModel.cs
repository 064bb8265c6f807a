using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The service's answer to an agent's Hello or KeepAlive: its version, the templates the agent
    /// runs now with the filters they name, when the agent connects next, whether it sends its
    /// inventory and whether it keeps the session open.
    /// </summary>
    [Serializable]
    public class HelloResponseModel : BaseModel
    {
        public string Version { get; set; }
        public bool Inventory { get; set; }
        public bool KeepAlive { get; set; }
        public ScheduleModel ConnectionSchedule { get; set; } = new ScheduleModel();
        public List<TemplateModel> Templates { get; set; } = new List<TemplateModel>();
        public List<FilterModel> Filters { get; set; } = new List<FilterModel>();

        public HelloResponseModel() { }
        public HelloResponseModel(BinaryReader br) : base(br) { }

        public string TemplateNames => string.Join(", ", Templates.Select(i => i.Name));

        public FilterModel GetFilterModel(uint id)
        {
            return Filters.FirstOrDefault(i => i.Id == id);
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Version = br.ReadString();
            Inventory = br.ReadBoolean();
            KeepAlive = br.ReadBoolean();
            ConnectionSchedule = new ScheduleModel(br);
            Templates = new ListModel<TemplateModel>(br).Items;
            Filters = new ListModel<FilterModel>(br).Items;
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Version);
            bw.Write(Inventory);
            bw.Write(KeepAlive);
            ConnectionSchedule.SerializeOut(bw);
            new ListModel<TemplateModel>(Templates).SerializeOut(bw);
            new ListModel<FilterModel>(Filters).SerializeOut(bw);
        }
    }
}
