using System;
using System.Threading.Tasks;
using MailKit;
using MailKit.Net.Smtp;
using MimeKit;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Connects to the host's SMTP server, signs in when the template names a user and, when it
    /// names a test address, sends a test message to it.
    /// </summary>
    public class SmtpMonitor : BaseMailServerMonitor
    {
        public SmtpMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
        }

        public override ResultTypes ResultType => ResultTypes.Smtp;

        protected SmtpMonitorModel SmtpModel => (SmtpMonitorModel)mailModel;

        protected override MailService CreateClient()
        {
            return new SmtpClient();
        }

        protected override async Task OnConnectedAsync(MailService client)
        {
            if (!string.IsNullOrWhiteSpace(SmtpModel.TestEmail))
            {
                await SendTestMessageAsync((SmtpClient)client, Resources.EMAIL_TEST_SUBJECT);
            }
        }

        /// <summary>
        /// Sends a message with the subject from the template's sender to its test address.
        /// </summary>
        protected async Task SendTestMessageAsync(SmtpClient client, string subject)
        {
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(SmtpModel.FromName ?? string.Empty, SmtpModel.FromEmail));
            message.To.Add(MailboxAddress.Parse(SmtpModel.TestEmail.Trim()));
            message.Subject = subject;
            message.Body = new TextPart("plain") { Text = Resources.EMAIL_MONITOR_TEST_MESSAGE.AppendKvp(Resources.TEMPLATE, Template.Name).AppendKvp(Resources.HOST, Host.Name) };
            Log(Level.Debug, Resources.EMAILING.AppendKvp(Resources.EMAIL, SmtpModel.TestEmail));
            await client.SendAsync(message, cts.Token);
        }
    }
}
