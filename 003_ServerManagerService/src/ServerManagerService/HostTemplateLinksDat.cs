/*
 * Stores links between hosts and templates in HostTemplateLinks.dat; the base class does all the
 * work.
 */
using ServerManagerLibrary;
using XPlatformShared.IO;

namespace ServerManagerService
{
	public class HostTemplateLinksDat : BasePkNameModelLinksDat<HostModel, TemplateModel>
	{
        protected override DatFileTypes FileType { get { return DatFileTypes.HostTemplateLinks; } }
        public HostTemplateLinksDat() : base("HostTemplateLinks.dat") { }
    }
}
