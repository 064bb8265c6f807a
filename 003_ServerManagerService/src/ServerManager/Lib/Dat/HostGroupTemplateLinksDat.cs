/*
 * Stores host-group-to-template links in hostgrouptemplatelinks.dat through BaseLinksDat, adding
 * one lookup that passes a template id to the base's GetKeys and returns the linked ids exactly as
 * the base gives them.
 */
using System.Collections.Generic;

namespace ServerManager.Lib.Dat
{
    public class HostGroupTemplateLinksDat : BaseLinksDat
    {
        public HostGroupTemplateLinksDat()
            : this(null)
        {
        }

        public HostGroupTemplateLinksDat(string path)
        : base("hostgrouptemplatelinks.dat", path)
        {
        }

        public override DatFileTypes FileType
        {
            get
            {
                return DatFileTypes.HostGroupTemplateLinksDat;
            }
        }

        public List<uint> GetAssignedHostGroupIds(uint templateId)
        {
            return GetKeys(templateId);
        }
    }
}
