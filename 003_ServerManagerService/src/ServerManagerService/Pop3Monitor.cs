/*
 * Supplies MailKit's POP3 client and the Pop3 result type to the mail-server base monitor.
 */
using System;
using MailKit;
using MailKit.Net.Pop3;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Connects to the host's POP3 server and signs in.
    /// </summary>
    public class Pop3Monitor : BaseMailServerMonitor
    {
        public Pop3Monitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
        }

        public override ResultTypes ResultType => ResultTypes.Pop3;

        /// <summary>
        /// Returns a new, unconnected Pop3Client on each call.
        /// </summary>
        protected override MailService CreateClient()
        {
            return new Pop3Client();
        }
    }
}
