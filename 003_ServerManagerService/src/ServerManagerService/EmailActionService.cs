/*
 * Turns an action's data into a mail and sends it. ExecuteAsync fills an SmtpMail from the email
 * action model with its tags replaced, builds the body and attachments in a unique temporary
 * folder, and hands the mail to Send. Send uses the primary options of EmailObject. If that throws
 * and the backup is enabled, it logs a warning and tries once more with the backup options. The
 * temporary folder is deleted whatever happens, and a failure to delete it is ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ServerManagerLibrary;
using ServerManagerService.Email;
using XPlatformShared;
using XPlatformShared.IO;
using XPlatformWindowsShared.IO;
using XPlatformShared.Protocols.Roap;

namespace ServerManagerService
{
    /// <summary>
    /// Mails the action data through EmailObject's SMTP server, and through its backup server when
    /// the primary one fails and the backup is enabled. Html: the HTML report is the body; Text:
    /// the text message with its {TAGS}; ContentAttachment: the HTML body with the report attached
    /// in the format FileType names.
    /// </summary>
    public class EmailActionService : BaseActionService
    {
        public EmailActionService(Sender sender, ISenderLogger logger, BaseExecutable executable) : base(sender, logger, executable) { }

        protected override async Task ExecuteAsync(ActionModel model, BaseModel typeModel, ActionData data)
        {
            var emailModel = TypeModel<EmailActionModel>(model);
            // Files exported for the body and the attachment live here until the finally block
            // removes the folder.
            var tempPath = XFile.GetUniqueTempPath();
            try
            {
                var mail = new SmtpMail(sender, EmailObject.Instance, Log)
                {
                    To = data.ReplaceTags(emailModel.To),
                    Cc = data.ReplaceTags(emailModel.Cc),
                    Bcc = data.ReplaceTags(emailModel.Bcc),
                    Subject = data.ReplaceTags(emailModel.Subject)
                };

                // Text mails use the model's message with its tags replaced, or the data's own
                // text message when the model's is empty. Html and ContentAttachment both get the
                // exported HTML as the body.
                if (emailModel.EmailType == EmailTypes.Text)
                {
                    mail.Message = string.IsNullOrEmpty(emailModel.TextMessage) ? data.TextMessage : data.ReplaceTags(emailModel.TextMessage);
                }
                else
                {
                    var html = new Html(Path.Combine(tempPath, "message.html"), logger);
                    html.Export(SaveOptions.Create, emailModel.IsMetaDataEnabled, data);
                    mail.Message = File.ReadAllText(html.FileName);
                    mail.IsHtml = true;
                }

                if (emailModel.EmailType == EmailTypes.ContentAttachment)
                {
                    // PdfAttachment maps to "pdf"; any other file type uses its enum name in lower
                    // case as the extension.
                    var extension = emailModel.FileType == FileTypes.PdfAttachment ? "pdf" : emailModel.FileType.ToString().ToLowerInvariant();
                    // Characters that are invalid in file names become underscores, so "a/b" gives
                    // "a_b". A null result falls back to "report".
                    var name = string.Join("_", (data.ReplaceTags("{NAME}") ?? "report").Split(Path.GetInvalidFileNameChars()));
                    // The factory picks the exporter from the extension. An export can produce
                    // several files, and every one of them is attached.
                    var export = FileExportFactory.CreateInstance(Path.Combine(tempPath, name + "." + extension), logger);
                    export.Export(SaveOptions.Create, emailModel.IsMetaDataEnabled, data);
                    foreach (var fi in export.GetOutputFiles())
                        mail.Attachments.Add(fi.FullName);
                }

                await Send(mail);
            }
            finally
            {
                // Errors during cleanup are swallowed so they do not hide the outcome of the send.
                try { XPath.Delete(tempPath); } catch (Exception) { }
            }
        }

        private async Task Send(SmtpMail mail)
        {
            var email = EmailObject.Instance;
            try
            {
                // No cancellation token is passed, so the send runs until the SMTP client finishes
                // or fails.
                await mail.SendAsync(email.dat.Model, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Without a backup, the primary error goes to the caller. With a backup, the
                // backup's error goes to the caller if the second send also fails.
                if (!email.BackupEnabled)
                    throw;
                Log(Level.Warning, Resources.ERROR.AppendKvps(new Dictionary<string, object>
                {
                    { Resources.HOST, email.dat.Model.Server },
                    { Resources.ERROR, ex.Message }
                }));
                // The same SmtpMail is reused, because SendAsync rebuilds the message and reopens
                // the attachments from their paths.
                await mail.SendAsync(email.dat.BackupModel, CancellationToken.None);
            }
        }
    }
}
