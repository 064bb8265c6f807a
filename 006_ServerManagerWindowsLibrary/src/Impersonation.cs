using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerWindowsLibrary
{
    /// <summary>
    /// Runs the code inside its using block as the host's LogonAs account (a Windows network
    /// sign-in), and as the program's own account when the host has none. Where Windows sign-in
    /// does not exist (Mono), the block runs as the program's own account and that is logged.
    /// </summary>
    public sealed class Impersonation : IDisposable
    {
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_WINNT50 = 3;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        private IntPtr token = IntPtr.Zero;
        private WindowsImpersonationContext context;

        /// <summary>For a host given by name only: no account to sign in with, so none is taken.</summary>
        public Impersonation(string host, IBaseLogger logger) : this(new HostModel(host), logger) { }

        public Impersonation(HostModel hostModel, IBaseLogger logger = null)
        {
            if (hostModel == null || !hostModel.LogonAs || string.IsNullOrEmpty(hostModel.UserName))
            {
                return;
            }
            if (Type.GetType("Mono.Runtime") != null || Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                logger?.Log(Level.Debug, $"Windows sign-in is not available here; running as the program's account instead of {hostModel.UserName}.");
                return;
            }
            if (!LogonUser(hostModel.UserName, hostModel.Domain, hostModel.Pswd, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            context = WindowsIdentity.Impersonate(token);
        }

        public void Dispose()
        {
            context?.Undo();
            context = null;
            if (token != IntPtr.Zero)
            {
                CloseHandle(token);
                token = IntPtr.Zero;
            }
        }
    }
}
