/*
 * Fills a file-name template with values taken from the concrete type of the action data, passing
 * each value through XFile.ReplaceReservedCharacters. Every known subtype is tested with "as" in a
 * fixed order, and each matching block applies its tags, so a tag filled by an earlier block is no
 * longer seen by later ones. A {NAME} that no block filled becomes the TEST resource text, and
 * date/time tags are replaced last. Tags that no block handles remain in the result.
 */
using XPlatformShared.IO;
using ServerManagerLibrary;
using ServerManagerService;
using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
    public class FileNameReplacementTagEx : WindowsLibraryFileNameReplacementTag
    {
        public static string ReplaceTags(ActionData ad, string buf)
        {
            if (buf == null)
                return null;
            // Monitor data fills host, name and template from its model, so Model, Host and
            // Template must be non-null.
            var mad = ad as MonitorActionData;
            if (mad != null)
            {                
                buf = HostReplacementTagEx.ReplaceTags(buf, mad.Model.Host.ToString(), isWindows: true);
                if (buf.Contains("{NAME}"))
                    buf = buf.Replace("{NAME}", XFile.ReplaceReservedCharacters(mad.Model.ToString()));
                if (buf.Contains("{TEMPLATE}"))
                    buf = buf.Replace("{TEMPLATE}", XFile.ReplaceReservedCharacters(mad.Model.Template.Name));
                if (buf.Contains("{PATH}"))
                    buf = ReplacePath(buf, ad);
            }
            var rad = ad as ReportActionData;
            if (rad != null)
            {
                if (buf.Contains("{NAME}"))
                    buf = buf.Replace("{NAME}", XFile.ReplaceReservedCharacters(rad.Model.Name));
            }
            var pad = ad as AutoConfigActionData;
            if (pad != null)
            {
                if (buf.Contains("{NAME}"))
                    buf = buf.Replace("{NAME}", XFile.ReplaceReservedCharacters(pad.Model.Name));
                if (buf.Contains("{PATH}"))
                    buf = buf.Replace("{PATH}", XFile.ReplaceReservedCharacters(pad.Model.Path));
            }
            // The report variants fill {HOST} and {LOG} with their combined host and log strings.
            var eadr = ad as EventLogReportActionData;
            if (eadr != null)
            {
                if (buf.Contains("{HOST}"))
                    buf = buf.Replace("{HOST}", XFile.ReplaceReservedCharacters(eadr.HostsString));
                if (buf.Contains("{LOG}"))
                    buf = buf.Replace("{LOG}", XFile.ReplaceReservedCharacters(eadr.LogsString));
            }
            var sadr = ad as SyslogReportActionData;
            if (sadr != null)
            {
                if (buf.Contains("{HOST}"))
                    buf = buf.Replace("{HOST}", XFile.ReplaceReservedCharacters(sadr.HostsString));
                if (buf.Contains("{LOG}"))
                    buf = buf.Replace("{LOG}", XFile.ReplaceReservedCharacters(sadr.LogsString));
            }
            var tadr = ad as TextLogReportActionData;
            if (tadr != null)
            {
                if (buf.Contains("{HOST}"))
                    buf = buf.Replace("{HOST}", XFile.ReplaceReservedCharacters(tadr.HostsString));
                if (buf.Contains("{LOG}"))
                    buf = buf.Replace("{LOG}", XFile.ReplaceReservedCharacters(tadr.LogsString));
            }
            var ead = ad as EventLogActionData;
            if (ead != null)
            {
                // {FILTER} is replaced only when a filter is set; otherwise the tag remains.
                if (ead.FilterModel != null && buf.Contains("{FILTER}"))
                    buf = buf.Replace("{FILTER}", XFile.ReplaceReservedCharacters(ead.FilterModel.Name));
                if (buf.Contains("{LOG}"))
                    buf = buf.Replace("{LOG}", XFile.ReplaceReservedCharacters(ead.Log));
            }
            var sad = ad as SyslogActionData;
            if (sad != null)
            {
                if (sad.FilterModel != null && buf.Contains("{FILTER}"))
                    buf = buf.Replace("{FILTER}", XFile.ReplaceReservedCharacters(sad.FilterModel.Name));
                if (buf.Contains("{LOG}"))
                    buf = buf.Replace("{LOG}", "Syslog");
            }
            var tad = ad as TextLogActionData;
            if (tad != null)
            {
                if (tad.FilterModel != null && buf.Contains("{FILTER}"))
                    buf = buf.Replace("{FILTER}", XFile.ReplaceReservedCharacters(tad.FilterModel.Name));
                // Text-log actions fill {LOG} only when the file name list exists.
                if (tad.FileNames != null && buf.Contains("{LOG}"))
                    buf = buf.Replace("{LOG}", XFile.ReplaceReservedCharacters(tad.FileNamesString));
            }

            // Catches action data that no block named, such as a plain ActionData, so "{NAME}_x"
            // becomes the TEST text followed by "_x".
            if (buf.Contains("{NAME}"))
                buf = buf.Replace("{NAME}", Resources.TEST);

            buf = WindowsLibraryFileNameReplacementTag.ReplaceDateTimeTags(buf);
            return buf;
        }

        private static string ReplacePath(string buf, ActionData ad)
        {
            return buf;
        }
    }
}
