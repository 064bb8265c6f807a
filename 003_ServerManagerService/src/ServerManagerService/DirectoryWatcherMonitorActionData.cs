/*
 * Adapts a directory-watcher result for alert actions. The constructor takes the item result and
 * lists its target path as the action's file, except when the change type is missing or is
 * Deleted. MetaData replaces the base message entry with the item's own metadata. Export appends
 * one CSV row per call, and writes the optional metadata block and the header line only when the
 * stream is empty. ReplaceTags first fills the base placeholders and then the watcher-specific
 * ones from the item result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformShared.Formatting;

namespace ServerManagerService
{
    public class DirectoryWatcherMonitorActionData : MonitorActionData {
        /// <summary>
        /// This is the result's ResultModel cast with as, so it is null when the result holds
        /// another model type. MetaData and ReplaceTags test for that case.
        /// </summary>
        public DirectoryWatcherMonitorItemResultModel IRM;

        public DirectoryWatcherMonitorActionData(ExecutableState state, MonitorModel container, SResultModel result) : base(state, container, result) {
            IRM = result.ResultModel as DirectoryWatcherMonitorItemResultModel;
            // When the change type is missing or is Deleted, FileNames keeps whatever the base
            // constructor gave it. Otherwise it holds only TargetPath.
            if (!IRM.ChangeType.HasValue) {
                return;
            }
            if (IRM.ChangeType.Value == WatcherChangeTypes.Deleted) {
                return;
            }
            FileNames = new List<string>() { IRM.TargetPath };
        }

        public override Dictionary<string, object> MetaData {
            get {
                if (IRM != null) {
                    var metadata = base.MetaData;
                    // The generic message entry is dropped and each item metadata value is added
                    // as its string. Dictionary.Add throws if the base already holds that key.
                    metadata.Remove(Resources.MESSAGE);
                    foreach (var kvp in IRM.MetaData) {
                        metadata.Add(kvp.Key, kvp.Value.ToString());
                    }
                    return metadata;
                }
                return base.MetaData;
            }
        }

        public override void Export(bool unicode, SaveOptions saveOptions, bool isMetaDataEnabled, Csv csv) {
            using (var sw = csv.GetStreamWriter(unicode, saveOptions)) {
                // Position 0 means the CSV file is new or empty. The product name, metadata and
                // header line are therefore written once, before the first row.
                if (sw.BaseStream.Position == 0) {
                    if (isMetaDataEnabled) {
                        sw.WriteLine(AboutViewModel.ProductName);
                        var metadata = base.MetaData;
                        metadata.Remove(Resources.MESSAGE);
                        metadata.ToCsv(sw);
                        sw.WriteLine();
                    }
                    var headers = IRM.GetColumnHeaders();
                    // Headers after the first are prefixed with a comma and a space. For example,
                    // headers {Path, Change} give the line "Date, Path, Change".
                    sw.Write("Date, ");
                    for (int i = 0; i < headers.Length; i++) {
                        if (i == 0) {
                            sw.Write(headers[i]);
                        }
                        else {
                            sw.Write(", " + headers[i]);
                        }
                    }
                    sw.WriteLine();
                }
                // Each row starts with today's date, which sits under the leading Date header.
                sw.Write(DateTime.Now.ToShortDateString().ToCsv());
                foreach (var obj in IRM.ToRow()) {
                    // A null cell writes nothing after its comma, so the columns stay aligned with
                    // the headers. Other values are escaped through ToCsv.
                    sw.Write("," + (obj is null ? null : obj.ToString().ToCsv()));
                }
                sw.WriteLine();
            }
        }

        public override string ReplaceTags(string buf, bool iterateItems, bool isHtml) {
            buf = base.ReplaceTags(buf, iterateItems, isHtml);
            if (IRM != null) {
                // Each tag is looked for before replacing, so a FileInfo is built only when its
                // tag appears. When IRM is null, all these tags are left untouched.
                if (buf.Contains("{KEY}")) {
                    buf = buf.Replace("{KEY}", IRM.Key);
                }
                if (buf.Contains("{MASK}")) {
                    // {MASK} is filled with the same Key value as {KEY}.
                    buf = buf.Replace("{MASK}", IRM.Key);
                }
                if (buf.Contains("{PATH}")) {
                    buf = buf.Replace("{PATH}", IRM.FileName);
                }
                if (buf.Contains("{NET_NAME}")) {
                    buf = buf.Replace("{NET_NAME}", IRM.Caption);
                }
                if (buf.Contains("{CHANGE_TYPE}")) {
                    buf = buf.Replace("{CHANGE_TYPE}", IRM.ChangeTypeString);
                }
                if (buf.Contains("{TARGET_PATH}")) {
                    buf = buf.Replace("{TARGET_PATH}", IRM.TargetPath);
                }
                if (buf.Contains("{TARGET_FILENAME}")) {
                    buf = buf.Replace("{TARGET_FILENAME}", new FileInfo(IRM.TargetPath).Name);
                }
                if (buf.Contains("{NEW_NAME}")) {
                    buf = buf.Replace("{NEW_NAME}", new FileInfo(IRM.TargetPath).Name);
                }
                if (buf.Contains("{OLD_PATH}")) {
                    buf = buf.Replace("{OLD_PATH}", IRM.OldPath);
                }
                if (buf.Contains("{OLD_FILENAME}")) {
                    buf = buf.Replace("{OLD_FILENAME}", new FileInfo(IRM.OldPath).Name);
                }
            }
            return buf;
        }
    }
}
