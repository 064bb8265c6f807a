/*
 * Collects a host's operating-system details over WMI and returns them as one flat list of
 * strings: the OperatingSystemHelper items first, then the FQDN, the host name and the address
 * resolved from the configured host name. Exceptions are not caught here.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Management;
using XPlatformShared;
using XPlatformWindowsShared.Net;

namespace ServerManagerWindowsLibrary
{
    public static class InventoryOperatingSystemService
    {
        public static List<string> Execute(HostModel hostModel)
        {
            var ms = WmiHelper.GetManagementScope(hostModel);

            if (XPlatformWindowsShared.Wmi.WmiUtil.IsAvailable) ms.Connect();

            var hostItems = OperatingSystemHelper.GetInfo(ms);

            var domain = string.Empty;
            var hostname = string.Empty;
            var fqdn = string.Empty;

            var addresses = new List<string>();

            NetworkUtilEx.GetComputerInformation(ms, ref domain, ref hostname, ref fqdn, addresses);

            var items = new List<String>();

            items.AddRange(hostItems);
            items.Add(fqdn);
            items.Add(hostname);
            // This entry comes from NetworkUtil resolving hostModel.Name, not from the WMI data
            // queried above.
            items.Add(NetworkUtil.GetAddressFromHostNameOrAddress(hostModel.Name));

            return items;
        }
    }
}
