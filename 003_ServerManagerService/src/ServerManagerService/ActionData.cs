/*
 * Holds the outcome of one executed action (its state, severity level, messages, metadata and data
 * tables) and renders it as plain text, CSV or text exports, or tag-filled templates. The
 * constructor derives the level and short message from the state. An optional result model
 * supplies the result state, a display message, extra metadata and data tables. Message and
 * TextMessage are composed on each read from the short message, SimpleMetaData merged with
 * MetaDataEx, and the result, unless an explicit message was set. Subclasses change the output by
 * overriding SimpleMetaData, StateString, GetDataTables and the other virtual members.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using XPlatformShared;
using XPlatformShared.Data;
using XPlatformShared.IO;
using ServerManagerLibrary;
using EvriVio;

namespace ServerManagerService
{
    public class ActionData
    {
        public uint ActionId;
        /// <summary>
        /// Starts from the state mapping in the constructor; subclasses may replace it through the
        /// Level setter.
        /// </summary>
        protected Level level;
        /// <summary>
        /// Explicit message text; while null or empty, Message and TextMessage build their text
        /// from metadata instead.
        /// </summary>
        protected string message;
        /// <summary>
        /// Starts as the state text; subclass constructors may overwrite it with their own summary.
        /// </summary>
        protected string shortMessage;
        /// <summary>
        /// Optional result; it stays null with the single-argument constructor, so every reader
        /// checks it first.
        /// </summary>
        public SResultModel SRM;

        public ExecutableState State { get; private set; }
        public ResultState ResultState { get; protected set; }
        /// <summary>
        /// Extra entries that are merged only into the composed message text and win over
        /// SimpleMetaData on equal keys; the MetaData property does not read them.
        /// </summary>
        public Dictionary<string, object> MetaDataEx { get; set; }
        public Dictionary<string, string> Parameters { get; set; }

        public ActionData(ExecutableState state)
        {
            // State must be assigned before StateString is read on the next lines. StateString is
            // virtual, so an override runs here before the derived constructor body has set its
            // own fields.
            State = state;
            ResultState = ResultState.Completed;
            shortMessage = StateString;
            // Triggered and Recovered map to Warning, CriticalTriggered and Idle to Critical,
            // Errored to Error, and any other state (for example Started, Completed or Test) to
            // Info; through GetPriority, Idle therefore yields Urgent.
            switch (state)
            {
                case ExecutableState.Triggered:
                    level = Level.Warning;
                    break;
                case ExecutableState.CriticalTriggered:
                    level = Level.Critical;
                    break;
                case ExecutableState.Errored:
                    level = Level.Error;
                    break;
                case ExecutableState.Idle:
                    level = Level.Critical;
                    break;
                case ExecutableState.Recovered:
                    level = Level.Warning;
                    break;
                default:
                    level = Level.Info;
                    break;
            }
        }

        /// <summary>
        /// The chained constructor runs first, so the level and short message still come from the
        /// state, and only ResultState is then taken from the result; result must be non-null
        /// because its State is read.
        /// </summary>
        public ActionData(ExecutableState state, SResultModel result) : this(state)
        {
            SRM = result;
            ResultState = result.State;
        }

        public virtual string StateString
        {
            get
            {
                return _StateString;
            }
        }

        /// <summary>
        /// CriticalTriggered shares the Triggered text. Any state not listed gives an empty string,
        /// which leaves shortMessage empty so that ShortMessage falls back to Message.
        /// </summary>
        protected string _StateString
        {
            get
            {
                if (State == ExecutableState.Started)
                    return Resources.EXECUTABLE_STATE_STARTED;
                if (State == ExecutableState.Completed)
                    return Resources.EXECUTABLE_STATE_COMPLETED;
                if (State == ExecutableState.Errored)
                    return Resources.EXECUTABLE_STATE_ERRORED;
                if (State == ExecutableState.Triggered || State == ExecutableState.CriticalTriggered)
                    return Resources.EXECUTABLE_STATE_TRIGGERED;
                if (State == ExecutableState.Recovered)
                    return Resources.RECOVERED;
                if (State == ExecutableState.Test)
                    return Resources.TEST;
                if (State == ExecutableState.Idle)
                    return Resources.EXECUTABLE_STATE_IDLE;
                return string.Empty;
            }
        }

        public virtual Level Level
        {
            get
            {
                return level;
            }
            set
            {
                level = value;
            }
        }

        /// <summary>
        /// The composed text is not cached, so each read rebuilds it; assigning null or an empty
        /// string brings back the composed form.
        /// </summary>
        public virtual string Message
        {
            get
            {
                if (string.IsNullOrEmpty(message))
                {
                    var sb = GetMessageStringBuilder();

                    // Two line breaks after the metadata leave one blank line before the display
                    // message.
                    if (SRM != null && SRM.DisplayMessage != null)
                    {
                        sb.AppendLine();
                        sb.AppendLine();
                        sb.Append(SRM.DisplayMessage);
                    }

                    return sb.ToString();
                }
                return message;
            }
            set
            {
                message = value;
            }
        }

        /// <summary>
        /// Builds the short message line followed by the metadata rendered as ASCII. For example,
        /// SimpleMetaData {Log: A} merged with MetaDataEx {Log: B} shows Log as B. The 4096
        /// capacity is only an initial size.
        /// </summary>
        private StringBuilder GetMessageStringBuilder()
        {
            var sb = new StringBuilder(4096);
            if (!string.IsNullOrEmpty(shortMessage))
            {
                sb.Append(shortMessage);
                sb.AppendLine();
            }
            // The base SimpleMetaData returns a new dictionary on each read, so merging into it
            // here does not affect later reads.
            var meta = SimpleMetaData;
            if (MetaDataEx != null)
            {
                foreach (var kvp in MetaDataEx)
                {
                    if (meta.ContainsKey(kvp.Key))
                        meta[kvp.Key] = kvp.Value;
                    else
                        meta.Add(kvp.Key, kvp.Value);
                }
            }
            sb.Append(meta.ToAscii());

            return sb;
        }

        /// <summary>
        /// Message only includes shortMessage when it is non-empty, so this fallback cannot loop
        /// back into ShortMessage.
        /// </summary>
        public virtual string ShortMessage
        {
            get
            {
                if (string.IsNullOrEmpty(shortMessage))
                    return Message;
                return shortMessage;
            }
            set
            {
                shortMessage = value;
            }
        }

        /// <summary>
        /// Unlike Message, appends every non-empty data table as an ASCII table. The result display
        /// message is added only when no table had rows.
        /// </summary>
        public string TextMessage
        {
            get
            {
                string tm = message;
                if (string.IsNullOrEmpty(tm))
                    tm = GetMessageStringBuilder().ToString();
                bool hasDataTables = false;
                // Null tables and tables with zero rows are skipped and do not count as having
                // tables.
                foreach (var dataTable in GetDataTables())
                {
                    if (dataTable != null && dataTable.Rows.Count > 0)
                    {
                        hasDataTables = true;
                        var s = dataTable.ToAsciiTable();
                        if (!string.IsNullOrEmpty(tm))
                        {
                            // A text that already ends in CRLF needs one more for a blank line;
                            // for example "abc" becomes "abc\r\n\r\n" followed by the table.
                            if (tm.EndsWith("\r\n"))
                                tm = tm + "\r\n" + s;
                            else
                                tm = tm + "\r\n\r\n" + s;
                        }
                        else
                            tm = s;
                    }
                }
                if (!hasDataTables && SRM != null)
                {
                    var dm = SRM.DisplayMessage;
                    if (dm != null)
                    {
                        if (tm == null)
                            tm = string.Empty;
                        else
                        {
                            tm += "\r\n";
                            tm += "\r\n";
                        }
                        tm += dm;
                    }
                }
                return tm;
            }
        }

        /// <summary>
        /// Error gives Medium, Info NeedsAttention and Verbose Comment; any level not listed also
        /// falls back to NeedsAttention.
        /// </summary>
        public virtual Priority GetPriority()
        {
            // Critical gives Urgent, and Warning Low.
            switch (level)
            {
                case Level.Verbose:
                    return Priority.Comment;
                case Level.Info:
                    return Priority.NeedsAttention;
                case Level.Warning:
                    return Priority.Low;
                case Level.Critical:
                    return Priority.Urgent;
                case Level.Error:
                    return Priority.Medium;
            }
            return Priority.NeedsAttention;
        }

        /// <summary>
        /// Starts from SimpleMetaData. When the result model is a collection with at least one
        /// item, only that simple metadata is returned. Otherwise the result model's entries are
        /// added for keys not already present, so here the simple metadata wins. The display
        /// message goes under the MESSAGE key, which must not already exist because Add throws on
        /// duplicate keys.
        /// </summary>
        public virtual Dictionary<string, object> MetaData
        {
            get
            {
                var meta = SimpleMetaData;
                if (SRM != null)
                {
                    var curSRM = SRM.ResultModel as IResultModelCollection;
                    if (curSRM != null)
                    {
                        if (curSRM.ResultItems != null && curSRM.ResultItems.Length > 0)
                        {
                            return meta;
                        }
                    }
                    if (SRM.ResultModel.MetaData != null)
                    {
                        foreach (var kvp in SRM.ResultModel.MetaData)
                        {
                            if (!meta.ContainsKey(kvp.Key))
                                meta.Add(kvp.Key, kvp.Value);
                        }
                    }
                    if (!string.IsNullOrEmpty(SRM.DisplayMessage))
                        meta.Add(Resources.MESSAGE, SRM.DisplayMessage);
                }
                return meta;
            }
        }

        /// <summary>
        /// Override point for subclass metadata; the base supplies an empty dictionary.
        /// </summary>
        protected virtual Dictionary<string , object> SimpleMetaData
        {
            get
            {
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// With metadata enabled, writes the product name, then level and state together with
        /// MetaData as CSV, a blank line, every data table, and a footer with the machine name;
        /// without it, only the tables are written. The writer is disposed when the block ends.
        /// </summary>
        public virtual void Export(bool unicode, ServerManagerLibrary.SaveOptions saveOptions, bool isMetaDataEnabled, Csv csv)
        {
            using (var sw = csv.GetStreamWriter(unicode, saveOptions))
            {
                if (isMetaDataEnabled)
                {
                    sw.WriteLine(AboutViewModel.ProductName);
                    var meta = new Dictionary<string, object>();
                    meta.Add(Resources.LEVEL, Level);
                    meta.Add(Resources.STATE, StateString);
                    MetaData.ToCsv(sw, meta);
                    sw.WriteLine();
                }
                var dataTables = GetDataTables();
                if (dataTables != null)
                {
                    foreach (var dataTable in dataTables)
                    {
                        dataTable.ToCsvTable(sw, isMetaDataEnabled);
                    }
                }
                if (isMetaDataEnabled)
                {
                    sw.WriteLine(Resources.FOOTER_DOCUMENT.AppendKvp("\r\n" + Resources.FOOTER_INSTALLATION_LOCATION, Environment.MachineName));
                    sw.WriteLine();
                }
            }
        }

        /// <summary>
        /// Same layout as the CSV export, but metadata and tables are written as ASCII text.
        /// </summary>
        public virtual void Export(bool unicode, ServerManagerLibrary.SaveOptions saveOptions, bool isMetaDataEnabled, Txt txt)
        {
            using (var sw = txt.GetStreamWriter(unicode, saveOptions))
            {
                if (isMetaDataEnabled)
                {
                    sw.WriteLine(AboutViewModel.ProductName);
                    var meta = new Dictionary<string, object>();
                    meta.Add(Resources.LEVEL, Level);
                    meta.Add(Resources.STATE, StateString);
                    MetaData.ToAscii(sw, meta);
                    sw.WriteLine();
                }
                var dataTables = GetDataTables();
                if (dataTables != null)
                {
                    foreach (var dataTable in dataTables)
                    {
                        dataTable.ToAsciiTable(sw, isMetaDataEnabled);
                    }
                }
                if (isMetaDataEnabled)
                {
                    // The machine name goes into the footer through string.Format here, whereas
                    // the CSV export appends it as a key-value pair.
                    sw.WriteLine(string.Format(Resources.FOOTER_DOCUMENT, Environment.MachineName));
                    sw.WriteLine();
                }
            }
        }

        /// <summary>
        /// Replaces all {???} tags based on known meta data tags
        /// </summary>
        /// <param name="buf">data to read</param>
        /// <returns>replaced data</returns>
        public virtual string ReplaceTags(string buf)
        {
            // Hands the whole substitution to TextMessageParser with this object; the
            // three-argument overload below does its own substitution.
            return new TextMessageParser(buf).ReplaceTags(this);
        }


        /// <summary>
        /// Replaces all {???} tags based on known meta data tags
        /// </summary>
        /// <param name="buf">data to read</param>
        /// <returns>replaced data</returns>
        public virtual string ReplaceTags(string buf, bool iterateItems, bool isHtml)
        {
            if (buf == null)
                return null;
            // The time is read once so that {DATE} and {TIME} describe the same moment.
            var now = DateTime.Now;
            // Tags are replaced one after another on the same string, so text inserted for an
            // earlier tag is searched for the later tags but never for the earlier ones.
            if (buf.Contains("{TITLE}"))
                buf = buf.Replace("{TITLE}", AboutViewModel.ProductName);
            if (buf.Contains("{DATE}"))
                buf = buf.Replace("{DATE}", now.ToShortDateString());
            if (buf.Contains("{TIME}"))
                buf = buf.Replace("{TIME}", now.ToLongTimeString());
            if (buf.Contains("{LOCALHOST}"))
                buf = buf.Replace("{LOCALHOST}", Environment.MachineName);
            if (buf.Contains("{LEVEL}"))
                buf = buf.Replace("{LEVEL}", Level.ToString());
            if (buf.Contains("{STATE}"))
                buf = buf.Replace("{STATE}", State.ToString());
            if (buf.Contains("{META_DATA}"))
            {
                // When MetaData is null, Replace with a null value removes the tag.
                var data = MetaData?.ToAscii();
                buf = buf.Replace("{META_DATA}", data);
            }
            if (buf.Contains("{DATA_TABLES}"))
            {
                // Tables are written into memory and decoded as UTF-8, which matches the
                // StreamWriter default encoding. The Flush is needed because without it buffered
                // characters would be missing from the stream.
                var dataTables = GetDataTables(isHtml);
                using (var ms = new System.IO.MemoryStream())
                using (var sw = new StreamWriter(ms))
                {
                    foreach (var dataTable in dataTables)
                    {
                        dataTable.ToAsciiTable(sw, true);
                    }
                    sw.Flush();
                    var tables = Encoding.UTF8.GetString(ms.ToArray(), 0, (int)ms.Length);
                    buf = buf.Replace("{DATA_TABLES}", tables);
                }
            }
            if (buf.Contains("{DATA_ROWS}"))
            {
                // Enumerates the data tables again, so each of DATA_TABLES and DATA_ROWS present
                // triggers its own pass over GetDataTables.
                var dataTables = GetDataTables(isHtml);
                using (var ms = new System.IO.MemoryStream())
                using (var sw = new StreamWriter(ms))
                {
                    foreach (var dataTable in dataTables)
                    {
                        dataTable.ToAsciiRows(sw);
                    }
                    sw.Flush();
                    var rows = Encoding.UTF8.GetString(ms.ToArray(), 0, (int)ms.Length);
                    buf = buf.Replace("{DATA_ROWS}", rows);
                }
            }

            // The colour is replaced only in HTML mode; a state not listed below leaves the tag in
            // place.
            if (isHtml && buf.Contains(ReplacementTag.HEADER_BACKGROUND_COLOR))
            {
                switch (State)
                {
                    case ExecutableState.Completed:
                        buf = buf.Replace(ReplacementTag.HEADER_BACKGROUND_COLOR, ReplacementTag.HEADER_BACKGROUND_COLOR_COMPLETED);
                        break;
                    case ExecutableState.Errored:
                        buf = buf.Replace(ReplacementTag.HEADER_BACKGROUND_COLOR, ReplacementTag.HEADER_BACKGROUND_COLOR_ERRORED);
                        break;
                    case ExecutableState.Recovered:
                        buf = buf.Replace(ReplacementTag.HEADER_BACKGROUND_COLOR, ReplacementTag.HEADER_BACKGROUND_COLOR_RECOVERED);
                        break;
                    case ExecutableState.Started:
                        buf = buf.Replace(ReplacementTag.HEADER_BACKGROUND_COLOR, ReplacementTag.HEADER_BACKGROUND_COLOR_STARTED);
                        break;
                    case ExecutableState.Test:
                        buf = buf.Replace(ReplacementTag.HEADER_BACKGROUND_COLOR, ReplacementTag.HEADER_BACKGROUND_COLOR_TEST);
                        break;
                    case ExecutableState.Triggered:
                        buf = buf.Replace(ReplacementTag.HEADER_BACKGROUND_COLOR, ReplacementTag.HEADER_BACKGROUND_COLOR_TRIGGERED);
                        break;
                    case ExecutableState.CriticalTriggered:
                        buf = buf.Replace(ReplacementTag.HEADER_BACKGROUND_COLOR, ReplacementTag.HEADER_BACKGROUND_COLOR_CRITICAL_TRIGGERED);
                        break;
                    case ExecutableState.Idle:
                        buf = buf.Replace(ReplacementTag.HEADER_BACKGROUND_COLOR, ReplacementTag.HEADER_BACKGROUND_COLOR_IDLE);
                        break;
                }
            }
            // In HTML mode the message texts go through ToHtml(true); in plain mode they are
            // inserted as they are.
            if (buf.Contains("{SHORT_MESSAGE}"))
                buf = buf.Replace("{SHORT_MESSAGE}", isHtml ? ShortMessage.ToHtml(true) : ShortMessage);
            if (buf.Contains("{MESSAGE}"))
                buf = buf.Replace("{MESSAGE}", isHtml ? Message.ToHtml(true) : Message);
            if (buf.Contains("{TEXT_MESSAGE}"))
                buf = buf.Replace("{TEXT_MESSAGE}", isHtml ? this.TextMessage.ToHtml(true) : this.TextMessage);
            // {DURATION} stays in the text when there is no result.
            if (SRM != null)
                if (buf.Contains("{DURATION}"))
                    buf = buf.Replace("{DURATION}", isHtml ? SRM.Duration.ToDetailString().ToHtml(true) : SRM.Duration.ToDetailString());
            return buf;
        }

        /// <summary>
        /// Read by FileNameReplacementTagEx, which replaces {LOG} from it for text-log actions only
        /// when the list is non-null.
        /// </summary>
        public List<string> FileNames { get; set; }

        /// <summary>
        /// The base asks for HTML escaping of every column of every table; subclasses can exempt
        /// columns.
        /// </summary>
        public virtual bool EscapeHtml(int column, DataTableEx dt)
        {
            return true;
        }

        /// <summary>
        /// Lazy iterator: SRM is read when enumeration starts. It yields nothing when there is no
        /// result or the result model is not a collection.
        /// </summary>
        public virtual IEnumerable<DataTableEx> GetDataTables(bool isHtml = false)
        {
            if (SRM != null)
            {
                var crm = SRM.ResultModel as IResultModelCollection;
                if (crm != null)
                {
                    var dataTables = crm.GetDataTables(isHtml);
                    foreach (var dataTable in dataTables)
                    {
                        yield return dataTable;
                    }
                }
            }
        }

        /// <summary>
        /// By default the audit output uses the same tables as GetDataTables.
        /// </summary>
        public virtual IEnumerable<DataTableEx> GetAuditDataTables(bool isHtml = false)
        {
            return GetDataTables(isHtml);
        }
    }
}
