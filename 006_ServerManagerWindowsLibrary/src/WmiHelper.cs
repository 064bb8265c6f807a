/*
 * Builds WMI ManagementScope objects for the local machine or a remote host by passing through to
 * WmiUtil. The local overloads use this machine's DNS host name with no credentials. Overloads
 * that take a HostModel take its name, user name, password and domain. Reconnect takes an
 * exception from an earlier WMI call and decides whether to build and connect a fresh scope for
 * the host or to rethrow it.
 */
using ServerManagerLibrary;
using System;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using XPlatformWindowsShared.Wmi;

namespace ServerManagerWindowsLibrary
{
    public static class WmiHelper
    {
        public static ManagementScope GetManagementScope()
        {
            // Null credentials mean the scope connects as the current user.
            return WmiUtil.GetManagementScope(Dns.GetHostName(), null, null, null, null);
        }

        public static ManagementScope GetManagementScope(HostModel hostModel)
        {
            return WmiUtil.GetManagementScope(hostModel.Name, hostModel.UserName, hostModel.Pswd, hostModel.Domain, null);
        }

        public static ManagementScope GetManagementScope(HostModel hostModel, string nameSpacePath)
        {
            return WmiUtil.GetManagementScope(hostModel.Name, hostModel.UserName, hostModel.Pswd, hostModel.Domain, nameSpacePath);
        }

        public static ManagementScope GetManagementScope(string host, string userName, string password, string domain)
        {
            return WmiUtil.GetManagementScope(host, userName, password, domain, null);
        }

        public static ManagementScope GetManagementScope(string host, string userName, string password, string domain, string nameSpacePath)
        {
            return WmiUtil.GetManagementScope(host, userName, password, domain, nameSpacePath);
        }

        public static ManagementScope GetLocalManagementScope()
        {
            return WmiUtil.GetLocalManagementScope();
        }

        public static ManagementScope GetLocalManagementScope(string nameSpacePath)
        {
            // Unlike the parameterless GetLocalManagementScope, this goes through the host-name
            // path so that it can pass a namespace.
            return WmiUtil.GetManagementScope(Dns.GetHostName(), null, null, null, nameSpacePath);
        }

        /// <summary>
        /// A fresh, connected scope is returned only for access denied, the three listed RPC
        /// failures, an invalid query, or a ManagementException with HResult -2147217300. Any other
        /// exception is thrown back to the caller.
        /// </summary>
        public static ManagementScope Reconnect(HostModel hostModel, Exception ex )
        {
            if (ex is UnauthorizedAccessException)
            {
                var msc = GetManagementScope(hostModel);
                msc.Connect();    // this will throw again if the credentials are wrong
                return msc;
            }
            if (ex is COMException cex)
            {
                int code = cex.ErrorCode;
                if (  code == -2147417848     // RPC_E_DISCONNECTED
                    || code == -2147023174    // RPC_S_SERVER_UNAVAILABLE
                    || code == -2147023170)   // RPC_S_CALL_FAILED
                {
                    var msc = GetManagementScope(hostModel);
                    msc.Connect();    // this will throw again if the credentials are wrong
                    return msc;
                }
            }
            if (ex is ManagementException me)
            {
                // Both ManagementException cases take the same reconnect path; they differ only in
                // which property identifies them.
                if (me.ErrorCode == ManagementStatus.InvalidQuery)
                {
                    var msc = GetManagementScope(hostModel);
                    msc.Connect();    // this will throw again if the credentials are wrong
                    return msc;
                }
                else if (me.HResult == -2147217300)
                {
                    var msc = GetManagementScope(hostModel);
                    msc.Connect();    // this will throw again if the credentials are wrong
                    return msc;
                }
            }
            throw ex;
        }
    }
}
