/*
 * Renders HTML documents from templates by replacing brace placeholders, then writes them next to
 * the image files they reference. The ActionData path loads a template chosen for the action,
 * recolours the header by state, and fills in the level, messages and metadata before expanding
 * data tables or rows. The license paths fill a fixed notification template with license details
 * and a registration table. Every path ends in Write, which adds the footer, writes the file and
 * then copies each queued file into the output folder. filesToCopy and outputFiles keep growing on
 * the instance, and GetOutputFiles reports them.
 */
using EvriVio;
using ITALicensingShared;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using XPlatformShared;
using XPlatformShared.Data;
using XPlatformShared.IO;

namespace ServerManagerService
{
    public class Html : BaseExport
    {
        /// <summary>
        /// Holds the writer opened in Write. It is disposed when that using block ends.
        /// </summary>
        StreamWriter sw;
        /// <summary>
        /// Names or paths of files referenced by the generated HTML. Because it is a set, a name
        /// referenced many times is copied only once per Write.
        /// </summary>
        HashSet<string> filesToCopy;
        /// <summary>
        /// Destination paths of files placed beside the output. CopyReferencedFiles fills it and
        /// GetOutputFiles reads it.
        /// </summary>
        List<string> outputFiles;

        /// <summary>
        /// The template's default header style. WriteMetaData swaps this exact text for a state
        /// style, so a template that spells it any other way keeps its own header style.
        /// </summary>
        public static readonly string HEADER_BACKGROUND_COLOR = "background-color: #1E88E5;";
        public static readonly string HEADER_BACKGROUND_COLOR_STARTED = "background-color: #388e3c;";
        public static readonly string HEADER_BACKGROUND_COLOR_COMPLETED = "background-color: #1976D2;";
        public static readonly string HEADER_BACKGROUND_COLOR_TRIGGERED = "background-color: #fbc02d;";
        public static readonly string HEADER_BACKGROUND_COLOR_CRITICAL_TRIGGERED = "background-color: #e64a19;";
        public static readonly string HEADER_BACKGROUND_COLOR_ERRORED = "background-color: #d32f2f;";
        public static readonly string HEADER_BACKGROUND_COLOR_RECOVERED = "background-color: #1976D2;";
        public static readonly string HEADER_BACKGROUND_COLOR_TEST = "background-color: #1976D2;";
        public static readonly string HEADER_BACKGROUND_COLOR_IDLE = "background-color: #e64a19;";

        public bool EnforceMaxEntryCount = true;

        public Html(string fileName, ISenderLogger logger) : base(fileName, logger)
        {
        }

        /// <summary>
        /// The exception's message fills {MESSAGE}, and the License is rebuilt from the exception's
        /// License value.
        /// </summary>
        public void Export(ITALicensingException lex, int currentCount)
        {
            // The template path is joined with a backslash separator.
            string html = XFile.FileToString(CBPath.HtmlTemplatePath + "\\license-notification-template.html");
            html = html.Replace("{TITLE}", Resources.LICENSE_INVALID_TITLE);
            string message = lex.Message;
            html = html.Replace("{SHORT_MESSAGE}", Resources.LICENSE_INVALID_SHORT_MESSAGE);
            var license = new License(lex.License);
            Write(license, html, message, currentCount);
        }

        public void Export(License license, int currentCount)
        {
            string html = XFile.FileToString(CBPath.HtmlTemplatePath + "\\license-notification-template.html");
            html = html.Replace("{TITLE}", Resources.LICENSE_OVER_INSTALL_TITLE);
            html = html.Replace("{SHORT_MESSAGE}", Resources.LICENSE_OVER_INSTALL_SHORT_MESSAGE);
            Write(license, html, Resources.LICENSE_OVER_INSTALL_MESSAGE, currentCount);
        }

        /// <summary>
        /// License notices are always marked Error and written with SaveOptions.Create, which
        /// replaces any earlier file.
        /// </summary>
        void Write(License license, string html, string message, int currentCount)
        {
            html = AddLevelImage(html, Level.Error);
            html = html.Replace("{LEVEL}", Level.Error.ToString());
            html = html.Replace("{MESSAGE}", message);

            var dictionary = new Dictionary<string, object>();
            dictionary.Add(Resources.MESSAGE, message);
            dictionary.Add(Resources.LICENSE_PRODUCT, license.ProductName);
            // Dates use the current culture's short date format.
            dictionary.Add(Resources.EXPIRATION_DATE, license.DateExpires.ToShortDateString());
            dictionary.Add(Resources.LICENSE_KEY, license.Key);
            dictionary.Add(Resources.LICENSE_FILE, license.FileName);
            dictionary.Add(Resources.LICENSE_ORDER_NUMBER, license.OrderId.ToString());
            dictionary.Add(Resources.LICENSE_ORDER_DATE, license.DatePlaced.ToShortDateString());
            dictionary.Add(Resources.LICENSE_MAX_NODE_COUNT, license.MaxNodeCount.ToString());
            dictionary.Add(Resources.LICENSE_REGISTERED_COUNT, license.RegisteredNodeCount.ToString());
            dictionary.Add(Resources.LICENSE_CONFIGURED_COUNT, currentCount.ToString());

            StringBuilder sb = new StringBuilder(4096);
            WriteMetaData(sb, dictionary);
            html = html.Replace("{META_DATA}", sb.ToString());

            var dataTable = license.GetRegistrationItemsDataTable();
            sb = new StringBuilder(4096);
            dataTable.ToHtmlTable(sb, DirectoryInfo, null);
            html = html.Replace("{DATA_TABLES}", sb.ToString());
            Write(html, SaveOptions.Create);
        }

        /// <summary>
        /// Metadata placeholders are filled first, then tables, and only then does Write add the
        /// footer. A {DATA_TABLES} still present after that is blanked rather than written out.
        /// </summary>
        public override void Export(SaveOptions saveOptions, bool isMetaDataEnabled, ActionData ad)
        {
            string html = XFile.FileToString(GetTemplate(ad));
            html = WriteMetaData(html, ad);
            html = WiteDataTables(html, ad);
            if (html.Contains("{DATA_TABLES}"))
            {
                html = html.Replace("{DATA_TABLES}", string.Empty);
            }
            Write(html, saveOptions);
        }

        private string WriteMetaData(string html, ActionData ad)
        {
            // Only the eight listed states change the header. Completed, Recovered and Test share
            // one style, and Idle uses the same style as CriticalTriggered. Any other state keeps
            // the template default.
            switch (ad.State)
            {
                case ExecutableState.Started:
                    html = html.Replace(HEADER_BACKGROUND_COLOR, HEADER_BACKGROUND_COLOR_STARTED);
                    break;
                case ExecutableState.Completed:
                    html = html.Replace(HEADER_BACKGROUND_COLOR, HEADER_BACKGROUND_COLOR_COMPLETED);
                    break;
                case ExecutableState.Triggered:
                    html = html.Replace(HEADER_BACKGROUND_COLOR, HEADER_BACKGROUND_COLOR_TRIGGERED);
                    break;
                case ExecutableState.CriticalTriggered:
                    html = html.Replace(HEADER_BACKGROUND_COLOR, HEADER_BACKGROUND_COLOR_CRITICAL_TRIGGERED);
                    break;
                case ExecutableState.Errored:
                    html = html.Replace(HEADER_BACKGROUND_COLOR, HEADER_BACKGROUND_COLOR_ERRORED);
                    break;
                case ExecutableState.Recovered:
                    html = html.Replace(HEADER_BACKGROUND_COLOR, HEADER_BACKGROUND_COLOR_RECOVERED);
                    break;
                case ExecutableState.Test:
                    html = html.Replace(HEADER_BACKGROUND_COLOR, HEADER_BACKGROUND_COLOR_TEST);
                    break;
                case ExecutableState.Idle:
                    html = html.Replace(HEADER_BACKGROUND_COLOR, HEADER_BACKGROUND_COLOR_IDLE);
                    break;
                default:
                    break;
            }

            // The level image is resolved before the text placeholders, and its file is queued for
            // copying.
            html = AddLevelImage(html, ad.Level);
            if (html.Contains("{TITLE}"))
            {
                // The title comes from AboutViewModel.ProductName, not from ad.
                html = html.Replace("{TITLE}", AboutViewModel.ProductName);
            }
            if (html.Contains("{LEVEL}"))
            {
                html = html.Replace("{LEVEL}", ad.Level.ToString());
            }
            if (html.Contains("{STATE}"))
            {
                html = html.Replace("{STATE}", ad.StateString);
            }
            if (html.Contains("{MESSAGE}"))
            {
                // Messages are HTML-encoded with tags escaped. A null message removes the
                // placeholder, because string.Replace with null deletes every match.
                html = html.Replace("{MESSAGE}", ad.Message?.ToHtml(encodeTags: true));
            }

            if (html.Contains("{SHORT_MESSAGE}"))
            {
                html = html.Replace("{SHORT_MESSAGE}", ad.ShortMessage?.ToHtml(encodeTags: true));
            }

            StringBuilder sb = new StringBuilder(4096);
            WriteMetaData(sb, ad.MetaData);
            // {META_DATA} is replaced even when MetaData is null; it then becomes empty, because
            // WriteMetaData writes nothing.
            html = html.Replace("{META_DATA}", sb.ToString());
            return html;
        }

        /// <summary>
        /// Fills two alternative placeholders. {DATA_TABLES} gets each table with its own table
        /// markup, and {DATA_ROWS} gets only rows, for templates that supply the table themselves.
        /// Tables are fetched separately for each placeholder present, and every file name the
        /// rendering returns is queued for copying.
        /// </summary>
        private string WiteDataTables(string html, ActionData ad)
        {
            if (html.Contains("{DATA_TABLES}"))
            {
                StringBuilder sb = new StringBuilder(4096);
                var hasRows = false;
                foreach (var table in ad.GetDataTables(isHtml: true))
                {
                    // Empty tables are still rendered; hasRows only decides whether the
                    // empty-report notice is added.
                    if (table.Rows.Count > 0)
                    {
                        hasRows = true;
                    }
                    foreach (var filename in table.ToHtmlTable(sb, DirectoryInfo, ad))
                    {
                        AddFileToCopy(filename);
                    }
                }
                // Only report actions get the notice, and only when no table had a single row.
                if (!hasRows && ad is ReportActionData)
                {
                    sb.AppendLine(String.Format(I18NResources.EMPTY_REPORT, Resources.EMPTY_REPORT_DETAIL));
                }
                html = html.Replace("{DATA_TABLES}", sb.ToString());
            }

            if (html.Contains("{DATA_ROWS}"))
            {
                StringBuilder sb = new StringBuilder(4096);
                var hasRows = false;
                foreach (var table in ad.GetDataTables(isHtml: true))
                {
                    if (table.Rows.Count > 0)
                    {
                        hasRows = true;
                    }
                    foreach (var filename in table.ToHtmlRows(sb, DirectoryInfo, ad))
                    {
                        AddFileToCopy(filename);
                    }
                }
                if (!hasRows && ad is ReportActionData)
                {
                    sb.AppendLine(String.Format(I18NResources.EMPTY_REPORT, Resources.EMPTY_REPORT_DETAIL));
                }
                html = html.Replace("{DATA_ROWS}", sb.ToString());
            }

            return html;
        }

        /// <summary>
        /// Returns the value handed to XFile.FileToString. An email action's own template is used
        /// only when it is enabled. A file action is checked only when the action is not an email
        /// action. Everything else, including ActionId 0 or an id with no model, falls back to the
        /// shared DataTableTemplate.
        /// </summary>
        private string GetTemplate(ActionData ad)
        {
            if (ad.ActionId > 0)
            {
                var actionModel = ActionsObject.Instance.Get(ad.ActionId, false);
                if (actionModel != null)
                {
                    var emailActionModel = actionModel.TypeModel as EmailActionModel;
                    if (emailActionModel != null)
                    {
                        if (emailActionModel.IsHtmlTemplateEnabled)
                        {
                            return emailActionModel.HtmlTemplate;
                        }
                    }
                    else
                    {
                        var fileActionModel = actionModel.TypeModel as FileActionModel;
                        if (fileActionModel != null && fileActionModel.IsHtmlTemplateEnabled)
                        {
                            return fileActionModel.HtmlTemplate;
                        }
                    }
                }
            }
            return ActionsObject.Instance.HtmlTemplatesDat.Model.DataTableTemplate;
        }

        private void Write(string html, SaveOptions saveOptions)
        {
            // The footer names the machine the service runs on. The "\r\n" is part of the text
            // before it is HTML-encoded.
            string footerText = Resources.FOOTER_DOCUMENT + "\r\n" + Resources.FOOTER_INSTALLATION_LOCATION + ": " + Environment.MachineName;
            string footerHtml = footerText.ToHtml(encodeTags: true);
            if (html.Contains("{FOOTER}"))
            {
                // {FOOTER} gets a complete table and {ROW_FOOTER} gets a bare row, matching the
                // {DATA_TABLES} and {DATA_ROWS} template styles.
                html = html.Replace("{FOOTER}", "<table><tr class=\"footer\"><td>" + footerHtml + "</td></tr></table>");
            }
            if (html.Contains("{ROW_FOOTER}"))
            {
                html = html.Replace("{ROW_FOOTER}", "<tr class=\"footer\"><td>" + footerHtml + "</td></tr>");
            }
            // With unicode set to false this exporter gets UTF-8, because the ASCII choice in
            // GetStreamWriter applies only to Csv.
            using (sw = GetStreamWriter(unicode: false, saveOptions))
            {
                sw.Write(html);
            }
            // Runs after the HTML is written, so every file queued during rendering is included.
            CopyReferencedFiles();
        }

        string AddLevelImage(string buf, Level level)
        {
            if (buf.Contains("{LEVEL_IMG}"))
            {
                string levelImg = MapLevelToFilename(level);
                buf = buf.Replace("{LEVEL_IMG}", levelImg);
                AddFileToCopy(levelImg);
            }
            return buf;
        }

        /// <summary>
        /// Trace and Debug share one image, and any unlisted level falls back to the info image.
        /// </summary>
        public static string MapLevelToFilename(Level level)
        {
            switch (level)
            {
                case Level.Trace:
                case Level.Debug:
                    return "level_debug.png";
                case Level.Notice:
                    return "level_notice.png";
                case Level.Critical:
                    return "level_critical.png";
                case Level.Info:
                    return "level_info.png";
                case Level.Error:
                    return "level_error.png";
                case Level.AuditSuccess:
                    return "audit_success.png";
                case Level.AuditFailure:
                    return "audit_failure.png";
                default:
                    return "level_info.png";
            }
        }

        public static string MapFlagToFilename(FlagTypes flag)
        {
            switch (flag)
            {
                case FlagTypes.Complete:
                    return "flag_complete.png";
                case FlagTypes.Regular:
                    return "flag.png";
            }
            // Flags other than Complete and Regular get no image.
            return null;
        }

        /// <summary>
        /// Returns no image name when nothing is running.
        /// </summary>
        public static string MapIsRunningToFilename(bool isRunning)
        {
            if (!isRunning)
            {
                return null;
            }
            return "running.png";
        }

        /// <summary>
        /// Warning maps to the notice image and Success to the info image. Unlisted types fall back
        /// to info.
        /// </summary>
        public static string MapEvtXLevelToFilename(EventLogEntryType level)
        {
            switch (level)
            {
                case EventLogEntryType.Success:
                    return "level_info.png";
                case EventLogEntryType.AuditSuccess:
                    return "audit_success.png";
                case EventLogEntryType.Warning:
                    return "level_notice.png";
                case EventLogEntryType.Critical:
                    return "level_critical.png";
                case EventLogEntryType.AuditFailure:
                    return "audit_failure.png";
                default:
                    return "level_info.png";
            }
        }

        /// <summary>
        /// Writes nothing, not even an empty table, when the dictionary is null. Otherwise each
        /// entry becomes a label row followed by a value row.
        /// </summary>
        void WriteMetaData(StringBuilder strBldr, Dictionary<string, Object> dictionary)
        {
            if (dictionary == null)
            {
                return;
            }
            strBldr.AppendLine("<table>");
            foreach (KeyValuePair<string, object> entry in dictionary)
            {
                strBldr.AppendLine("<tr><td class=\"label\">" + entry.Key.ToHtml(encodeTags: true) + "</td></tr>");
                // The hosts entry is split on commas. With more than four hosts it becomes a
                // nested grid four cells wide, so eight hosts give two rows of four. With four or
                // fewer it falls through and is written as one value.
                if (entry.Key == Resources.HOSTS)
                {
                    var valueString = entry.Value?.ToString();
                    string[] hostIps = valueString?.Split(',');
                    if (hostIps != null && hostIps.Length > 4)
                    {
                        strBldr.AppendLine("<tr><td class=\"value\">");
                        strBldr.AppendLine("<table>");
                        for (int i = 0; i < hostIps.Length; i++)
                        {
                            if (i % 4 == 0)
                            {
                                strBldr.Append("<tr>");
                            }
                            strBldr.Append("<td class=\"multiValue\">" + hostIps[i].ToHtml(encodeTags: false) + "</td>");
                            if (i % 4 == 3)
                            {
                                strBldr.AppendLine("</tr>");
                            }
                        }
                        strBldr.AppendLine("</table>");

                        strBldr.AppendLine("</td></tr>");
                        continue;
                    }
                }
                // A null value leaves the label with no value row beneath it.
                if (entry.Value != null)
                {
                    // A value starting with \\ is treated as a network path and rendered through
                    // ToHtmlLink.
                    if (entry.Value.ToString().StartsWith("\\\\"))
                    {
                        strBldr.AppendLine("<tr><td class=\"value\">" + entry.Value.ToString().ToHtmlLink() + "</td></tr>");
                    }
                    else
                    {
                        strBldr.AppendLine("<tr><td class=\"value\">" + entry.Value.ToString().ToHtml(encodeTags: false) + "</td></tr>");
                    }
                }
            }
            strBldr.AppendLine("</table>");
        }

        /// <summary>
        /// Creates the set on first use; duplicate names are ignored.
        /// </summary>
        private void AddFileToCopy(string fileName)
        {
            if (filesToCopy == null)
            {
                filesToCopy = new HashSet<string>();
            }
            if (!filesToCopy.Contains(fileName))
            {
                filesToCopy.Add(fileName);
            }
        }

        /// <summary>
        /// Handles each queued name in turn. An existing file outside the output folder is copied
        /// there, overwriting any file of that name. A file already in that folder is only
        /// recorded. A name that does not exist as given is looked up under CBPath.HtmlImagePath
        /// and copied only if the destination is missing. A copy that fails is ignored and not
        /// recorded.
        /// </summary>
        private void CopyReferencedFiles()
        {
            if (filesToCopy != null)
            {
                FileInfo file = new FileInfo(FileName);
                DirectoryInfo dir = file.Directory;
                foreach (string path in filesToCopy)
                {
                    FileInfo f2 = new FileInfo(path);
                    // Only the file name is kept, so files with the same name from different
                    // folders land on the same destination.
                    string destFileName = dir.FullName + "\\" + f2.Name;
                    bool isCopied = false;
                    if (f2.Exists)
                    {
                        if (path != destFileName)
                        {
                            File.Copy(path, destFileName, true);
                            isCopied = true;
                        }
                        else
                        {
                            if (outputFiles == null)
                            {
                                outputFiles = new List<string>();
                            }
                            outputFiles.Add(destFileName);
                            continue;
                        }
                    }
                    else
                    {
                        if (!File.Exists(destFileName))
                        {
                            try
                            {
                                File.Copy(CBPath.HtmlImagePath + "\\" + path, destFileName, true);
                                isCopied = true;
                            }
                            catch (Exception)
                            {
                                // do nothing
                            }
                        }
                        else
                        {
                            // A destination that already exists counts as present and is recorded
                            // without being copied again.
                            isCopied = true;
                        }
                    }
                    if (isCopied)
                    {
                        if (outputFiles == null)
                        {
                            outputFiles = new List<string>();
                        }
                        outputFiles.Add(destFileName);
                    }
                }
            }
        }

        /// <summary>
        /// The main file comes first, followed by the referenced files recorded by Write. Before
        /// Write runs, only the main file is listed.
        /// </summary>
        public override List<FileInfo> GetOutputFiles()
        {
            List<FileInfo> lst = base.GetOutputFiles();
            if (outputFiles != null)
            {
                foreach (string str in outputFiles)
                {
                    lst.Add(new FileInfo(str));
                }
            }
            return lst;
        }
    }
}
