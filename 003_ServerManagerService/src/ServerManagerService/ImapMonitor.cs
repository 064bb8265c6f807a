/*
 * Gives the shared mail-server monitor base a MailKit IMAP client to work with, and tags its
 * results as IMAP; the constructor only passes host, template, start time and logger to that base.
 */
using System;
using MailKit;
using MailKit.Net.Imap;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Connects to the host's IMAP server and signs in.
    /// </summary>
    public class ImapMonitor : BaseMailServerMonitor
    {
        public ImapMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
        }

        public override ResultTypes ResultType => ResultTypes.Imap;

        protected override MailService CreateClient()
        {
            return new ImapClient();
        }
    }
}
