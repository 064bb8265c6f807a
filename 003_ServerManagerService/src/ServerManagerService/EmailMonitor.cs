/*
 * Measures an e-mail round trip. ExecuteWithResult sends a message whose subject carries a new
 * GUID through the host's SMTP server. It then polls the mailbox with FindAndDeleteAsync once a
 * second until the message appears or the timeout has passed. The connection settings,
 * ConnectAsync, SendTestMessageAsync and IsServerError come from the SmtpMonitor base through
 * mailModel. Each poll opens a fresh IMAP or POP3 session and removes every match. The stopwatch
 * starts before the SMTP connection, so the round trip includes connecting and sending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Round trip: sends a test message with a unique subject through the host's SMTP server to
    /// the template's test address, then reads the mailbox (POP3 or IMAP, on the receive server or
    /// else the host) once a second until the message is there or the timeout has passed. OK with
    /// the round trip time, the message being deleted; critical when it does not arrive or a
    /// server fails.
    /// </summary>
    public class EmailMonitor : SmtpMonitor
    {
        public EmailMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
        }

        public override ResultTypes ResultType => ResultTypes.Email;

        /// <summary>
        /// mailModel belongs to the base class; this cast expects the template to hold an
        /// EmailMonitorModel.
        /// </summary>
        private EmailMonitorModel EmailModel => (EmailMonitorModel)mailModel;

        /// <summary>
        /// A blank receive server falls back to the host name, so one server can both send and
        /// receive.
        /// </summary>
        private string RecvServer => string.IsNullOrWhiteSpace(EmailModel.RecvServer) ? Host.Name : EmailModel.RecvServer.Trim();

        /// <summary>
        /// Looks for the message in the mailbox and deletes it when found.
        /// </summary>
        private async Task<bool> FindAndDeleteAsync(string subject)
        {
            var m = EmailModel;
            // Any receive type other than IMAP is read through POP3.
            if (m.RecvType == EmailRecvTypes.IMAP)
            {
                using (var client = new ImapClient())
                {
                    await ConnectAsync(client, RecvServer, m.RecvPort, m.RecvUseSsl, m.RecvUserName, m.RecvPswd, m.Timeout);
                    await client.Inbox.OpenAsync(FolderAccess.ReadWrite, cts.Token);
                    // The search runs on the server against the subject text. Each run has its own
                    // GUID, so messages left by earlier runs do not match.
                    var uids = await client.Inbox.SearchAsync(SearchQuery.SubjectContains(subject), cts.Token);
                    if (uids.Count > 0)
                    {
                        // Flagging and then expunging removes the messages from the inbox.
                        await client.Inbox.AddFlagsAsync(uids, MessageFlags.Deleted, true, cts.Token);
                        await client.Inbox.ExpungeAsync(cts.Token);
                    }
                    await client.DisconnectAsync(true, cts.Token);
                    return uids.Count > 0;
                }
            }
            using (var client = new Pop3Client())
            {
                await ConnectAsync(client, RecvServer, m.RecvPort, m.RecvUseSsl, m.RecvUserName, m.RecvPswd, m.Timeout);
                var found = false;
                // Without a server-side search, each message's headers are fetched and compared,
                // which costs one request per message on every poll.
                var count = await client.GetMessageCountAsync(cts.Token);
                for (var i = 0; i < count; i++)
                {
                    var headers = await client.GetMessageHeadersAsync(i, cts.Token);
                    // This is an exact comparison, unlike IMAP's substring match, so a subject
                    // changed on the way is not found here.
                    if (headers[MimeKit.HeaderId.Subject] == subject)
                    {
                        // POP3 deletes the marked messages when the session ends with QUIT.
                        await client.DeleteMessageAsync(i, cts.Token);
                        found = true;
                    }
                }
                // DisconnectAsync(true) sends QUIT, which commits the deletions.
                await client.DisconnectAsync(true, cts.Token);
                return found;
            }
        }

        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            var srm = new SResultModel(ResultType);
            var rm = (EmailMonitorResultModel)srm.ResultModel;
            // The "N" format gives 32 hex digits with no dashes.
            var subject = $"{Resources.EMAIL_TEST_SUBJECT} {Guid.NewGuid():N}";
            var kvps = new Dictionary<string, object> { { Resources.HOST, Host.Name }, { Resources.PORT, mailModel.Port }, { Resources.SERVER, RecvServer }, { Resources.EMAIL, EmailModel.TestEmail } };

            var sw = Stopwatch.StartNew();
            try
            {
                using (var client = new SmtpClient())
                {
                    await ConnectAsync(client, Host.Name, mailModel.Port, mailModel.UseSsl, mailModel.UserName, mailModel.Pswd, mailModel.Timeout);
                    await SendTestMessageAsync(client, subject);
                    await client.DisconnectAsync(true, cts.Token);
                }

                var found = false;
                // The timeout is checked only after a missed poll. At least one poll always runs,
                // and a poll in progress is not cut short.
                while (!found)
                {
                    found = await FindAndDeleteAsync(subject);
                    if (!found)
                    {
                        if (sw.ElapsedMilliseconds >= mailModel.Timeout)
                        {
                            break;
                        }
                        // Cancelling cts makes the wait throw.
                        await Task.Delay(1000, cts.Token);
                    }
                }

                if (found)
                {
                    // Milliseconds from before the SMTP connection to the poll that found the
                    // message; this includes up to a second of polling delay.
                    rm.RoundTripTime = sw.ElapsedMilliseconds;
                    kvps.Add(Resources.ROUND_TRIP_TIME, $"{rm.RoundTripTime} ms");
                    rm.Message = Resources.STATUS.AppendKvps(kvps);
                    rm.State = ResultState.OK;
                }
                else
                {
                    kvps.Add(Resources.ERROR, Resources.EMAIL_MONITOR_MESSAGE_NOT_RECEIVED);
                    rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                    rm.State = ResultState.Critical;
                }
            }
            catch (Exception e) when (IsServerError(e))
            {
                // Only exceptions that IsServerError accepts become Critical; any other leaves the
                // method without being logged here.
                kvps.Add(Resources.ERROR, e.Message);
                rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                rm.State = ResultState.Critical;
            }
            Log(Level.Info, rm.DisplayMessage);
            rm.EndTime = DateTime.Now;
            return srm;
        }
    }
}
