/*
 * Stores host-to-template links in hosttemplatelinks.dat through BaseLinksDat and wraps its
 * lookups in typed methods: template ids go to GetKeys and ContainsKeys, host ids to GetValues, so
 * hosts sit on the key side and templates on the value side of each link.
 */
using ServerManager.Lib.Cfgs;
using ServerManager.Lib.Hosts;
using ServerManager.Lib.Templates;
using System.Collections.Generic;
using System.Linq;

namespace ServerManager.Lib.Dat
{
    public class HostTemplateLinksDat : BaseLinksDat
    {
        public HostTemplateLinksDat()
            : this(null)
        {
        }

        public HostTemplateLinksDat(string path)
        : base("hosttemplatelinks.dat", path)
        {
        }

        public override DatFileTypes FileType
        {
            get
            {
                return DatFileTypes.HostTemplateLinksDat;
            }
        }

        /// <summary>
        /// A null config throws when its Id is read; the same holds for every method here.
        /// </summary>
        public bool ContainsHosts(TemplateCfg templateCfg)
        {
            return ContainsKeys(templateCfg.Id);
        }

        public List<uint> GetAssignedHostIds(TemplateCfg templateCfg)
        {
            return GetKeys(templateCfg.Id);
        }

        public List<uint> GetAssignedHostIds(List<TemplateCfg> templateCfgs)
        {
            // ToArray gives a TemplateCfg[] that array covariance lets pass as BasePkIdCfg[] to
            // the base overload.
            BasePkIdCfg[] cfgs = templateCfgs.ToArray();
            return GetKeys(cfgs);
        }

        public List<uint> GetAssignedTemplateIds(HostCfg hostCfg)
        {
            return GetValues(hostCfg.Id);
        }

        public bool IsAssigned(HostCfg hostCfg, TemplateCfg templateCfg)
        {
            return IsAssigned(hostCfg.Id, templateCfg.Id);
        }
    }
}
