using System.Collections.Generic;
using XPlatformShared;

namespace ServerManagerLibrary
{
    /// <summary>The domains a directory browse offers: this computer's domain, when it has one.</summary>
    public static class DomainUtil
    {
        public static List<string> Items
        {
            get
            {
                var items = new List<string>();
                var domain = NetworkUtil.GetDomainName();
                if (!string.IsNullOrEmpty(domain))
                    items.Add(domain);
                return items;
            }
        }
    }
}
