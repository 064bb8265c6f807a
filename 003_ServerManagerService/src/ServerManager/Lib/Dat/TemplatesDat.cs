/*
 * Loads template configurations from templates.dat into an id-keyed dictionary after the base has
 * read its group-assignment data, and returns them as a list sorted by name.
 */
using ServerManager.Lib.Templates;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerManager.Lib.Dat
{
    public class TemplatesDat : BaseGroupAssignmentsDat
    {
        private const byte VERSION_1 = 1;

        public TemplatesDat()
            : this(null)
        {
        }

        private Dictionary<uint, TemplateCfg> items = new Dictionary<uint, TemplateCfg>();

        public TemplatesDat(string path)
        : base(
            "templates.dat",
            path
        )
        {
        }

        protected override byte Version
        {
            get
            {
                return VERSION_1;
            }
        }

        public override DatFileTypes FileType
        {
            get
            {
                return DatFileTypes.TemplatesDat;
            }
        }

        protected override void SerializeIn(BinaryReader br)
        {
            // The stream holds the base section before the template count, so this call must come
            // first.
            base.SerializeIn(br);

            items.Clear();
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                TemplateCfg cfg = new TemplateCfg(br);
                // A repeated template Id makes Add throw and aborts the load.
                items.Add(cfg.Id, cfg);
            }
        }

        public List<TemplateCfg> Items
        {
            get
            {
                // A new list is built on each access.
                return items.Values.OrderBy(
                    x => x.Name
                ).ToList();
            }
        }
    }
}
