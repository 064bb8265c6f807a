/*
 * Builds and sends one message with System.Net.Mail. The caller sets the recipients, subject, body
 * and attachment paths. SendAsync then takes the server, port, SSL, credentials and sender from an
 * EmailOptionsModel. Each call builds a fresh MailMessage and SmtpClient, so one instance can be
 * sent again with other options. Progress is reported through the optional delegate before
 * connecting and after a send succeeds.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformServer;
using XPlatformShared;
using XPlatformShared.Protocols.Roap;

namespace ServerManagerService.Email
{
    /// <summary>
    /// One mail sent through an SMTP server of the email options: from From (else AdminEmail) to
    /// the comma or semicolon separated addresses of To, Cc and Bcc (To empty: AdminEmail).
    /// Progress goes to the delegate.
    /// </summary>
    public class SmtpMail
    {
        private readonly Sender sender;
        private readonly ObjectImplementationBase owner;
        private readonly Action<Level, string> progress;

        public string To { get; set; }
        public string Cc { get; set; }
        public string Bcc { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
        public bool IsHtml { get; set; }
        /// <summary>Paths of the files attached.</summary>
        public List<string> Attachments { get; } = new List<string>();

        public SmtpMail(Sender sender, ObjectImplementationBase owner, Action<Level, string> progress)
        {
            this.sender = sender;
            this.owner = owner;
            this.progress = progress;
        }

        /// <summary>
        /// Splits on commas and semicolons and trims each piece, so "a@x; b@y,," adds two
        /// addresses, while a null or blank string adds none. A malformed address makes Add throw,
        /// which fails the whole send.
        /// </summary>
        private static void AddAddresses(MailAddressCollection collection, string addresses)
        {
            if (string.IsNullOrWhiteSpace(addresses))
                return;
            foreach (var address in addresses.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Pieces made only of spaces, as between "; ;", are skipped.
                if (!string.IsNullOrWhiteSpace(address))
                    collection.Add(address.Trim());
            }
        }

        public async Task SendAsync(EmailOptionsModel model, CancellationToken cancellationToken)
        {
            // Without a server nothing can be sent, so this is checked before any message is
            // built.
            if (string.IsNullOrWhiteSpace(model.Server))
                throw new InvalidOperationException(Resources.ERROR.AppendKvp(Resources.HOST, model.Server));

            // From falls back to AdminEmail. If both are blank, the MailAddress constructor
            // throws.
            var from = string.IsNullOrWhiteSpace(model.From) ? model.AdminEmail : model.From;
            using (var message = new MailMessage())
            {
                message.From = new MailAddress(from);
                // An empty To sends to the administrator address instead.
                AddAddresses(message.To, string.IsNullOrWhiteSpace(To) ? model.AdminEmail : To);
                AddAddresses(message.CC, Cc);
                AddAddresses(message.Bcc, Bcc);
                // MailMessage does not accept CR or LF in a subject, so line breaks become spaces.
                message.Subject = (Subject ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
                message.Body = Message ?? string.Empty;
                message.IsBodyHtml = IsHtml;
                message.BodyEncoding = System.Text.Encoding.UTF8;
                message.SubjectEncoding = System.Text.Encoding.UTF8;
                // Each path is opened as an attachment, and disposing the message at the end of
                // the using block releases the files.
                foreach (var attachment in Attachments)
                    message.Attachments.Add(new Attachment(attachment));

                using (var client = new SmtpClient(model.Server, model.Port))
                {
                    client.EnableSsl = model.EnableSsl;
                    client.DeliveryMethod = SmtpDeliveryMethod.Network;
                    // Credentials are set only when a user name is given; otherwise the client
                    // sends without authenticating.
                    if (!string.IsNullOrEmpty(model.UserName))
                        client.Credentials = new NetworkCredential(model.UserName, model.Pswd);
                    progress?.Invoke(Level.Info, Resources.CONNECTION_OPENING.AppendKvp(Resources.HOST, model.Server).AppendKvp(Resources.PORT, model.Port));
                    // Cancelling the token calls SendAsyncCancel to abort the send in progress.
                    // The registration is disposed once the send ends.
                    using (cancellationToken.Register(client.SendAsyncCancel))
                        await client.SendMailAsync(message);
                    progress?.Invoke(Level.Info, Resources.CONNECTION_SUCCESS.AppendKvp(Resources.HOST, model.Server));
                }
            }
        }
    }
}
