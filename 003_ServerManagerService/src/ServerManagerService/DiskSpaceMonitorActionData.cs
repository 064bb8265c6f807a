/*
 * Presents a disk-space result to monitor actions as a table of disks, a usage gauge image per
 * row, a message body and disk tags for templates. The constructor casts the result for
 * TypeResultModel, while the table and image code re-check the type on SRM. Tag replacement runs
 * the base replacement first and then fills disk tags from one representative item.
 */
using System.Collections.Generic;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformShared.Data;
using ServerManagerWindowsLibrary;
using System.IO;
using System.Text;
using System.Linq;
using static System.Collections.Generic.DictionaryExtensions;


namespace ServerManagerService
{
    public class DiskSpaceMonitorActionData : MonitorActionData, IImages
    {
        public DiskSpaceMonitorResultModel TypeResultModel;

        public DiskSpaceMonitorActionData(ExecutableState state, MonitorModel container, SResultModel result) :
            base(state, container, result)
        {
            // A direct cast throws InvalidCastException for any other result type;
            // DiskSpaceMonitor checks the type before constructing this.
            TypeResultModel = (DiskSpaceMonitorResultModel)result.ResultModel;
        }

        public override IEnumerable<DataTableEx> GetDataTables(bool isHtml = false)
        {
            var dt = new DataTableEx(ServerManagerLibrary.Resources.DISKS);

            // The level image column is added only for HTML, so column positions differ between
            // HTML and plain tables.
            if(isHtml) dt.AddColumn("{LEVEL_IMG}", string.Empty, DataTableDataTypes.Image, true);

            dt.AddColumn("STATUS", ServerManagerLibrary.Resources.STATUS, DataTableDataTypes.String, true);

                dt.AddColumn("NAME", ServerManagerLibrary.Resources.NAME, DataTableDataTypes.String, true);

            dt.AddColumn("FREE", ServerManagerLibrary.Resources.FREE, DataTableDataTypes.ByteFormatized, true);
            dt.AddColumn("GAUGE", ServerManagerLibrary.Resources.GAUGE, DataTableDataTypes.PercentGauge, true);
            dt.AddColumn("USED", ServerManagerLibrary.Resources.USED, DataTableDataTypes.ByteFormatized, true);
            dt.AddColumn("TOTAL", ServerManagerLibrary.Resources.TOTAL, DataTableDataTypes.ByteFormatized, true);
            dt.AddColumn("MESSAGE", ServerManagerLibrary.Resources.MESSAGE, DataTableDataTypes.String, true);

            if (SRM.ResultModel is DiskSpaceMonitorResultModel disksRrm)
            {
                foreach (var sRrm in disksRrm.ResultItems)
                {
                    if (sRrm.ResultModel is DiskSpaceMonitorItemResultModel diskRrm)
                    {
                        // Each disk item becomes one row, and the host and template ids are
                        // attached to it as extended properties.
                        var dr = new DataRowEx(dt, diskRrm.ToRow(dt));
                        dr.SetExtendedProperty("HostId", this.HostId);
                        dr.SetExtendedProperty("TemplateId", this.TemplateId);
                        dt.AddRow(dr);
                    }
                }

            }

            return new[]{dt};
        }


        public string GetImage(int rowIndex, DirectoryInfo di)
        {
            // rowIndex is used directly as an index into ResultItems. An out-of-range index or a
            // non-disk item gives null; otherwise the gauge shows used space against total size.
            if (SRM.ResultModel is DiskSpaceMonitorResultModel rrm
                && rrm.ResultItems.Length > rowIndex)
            {
                var irm = rrm.ResultItems[rowIndex].ResultModel as DiskSpaceMonitorItemResultModel;

                if(irm != null) return new RowChartImageGenerator(Model.Host, Model.Template, rowIndex, di)
                    .GetPercentGauge((long) irm.UsedSpace, (long) irm.Size);
            }

            return null;
        }

        private DiskSpaceMonitorItemResultModel GetFirstItemResultModel()
        {
            foreach (SResultModel srm in TypeResultModel.ResultItems)
            {
                if (srm.ResultModel is DiskSpaceMonitorItemResultModel irm)
                {
                    // if we are warning or critical ...
                    if (TypeResultModel.State >= ResultState.Warning)
                    {
                        // Take the item whose state matches the overall state...
                        if (srm.State == TypeResultModel.State)
                        {
                            return irm;
                        }
                    }
                    else
                    {
                        // Otherwise just return the first one...
                        return irm;
                    }
                }
            }

            // This is null when there are no disk items, or when the overall state is Warning or
            // above but no item has exactly that state.
            return null;
        }

        public override string Message
        {
            get
            {
                // With no explicit message, the body is built from the short message, when set,
                // and the ASCII form of SimpleMetaData. It is rebuilt on every read because the
                // result is never stored in message.
                if (string.IsNullOrEmpty(message))
                {
                    var 
                        sb = new StringBuilder(4096);

                    if (shortMessage != null)
                    {
                        sb.AppendLine(shortMessage);
                    }

                    sb.AppendLine(SimpleMetaData.ToAscii());

                    return sb.ToString();
                }

                return message;
            }
        }
        public override string ReplaceTags(string buf, bool iterateItems, bool isHtml)
        {
            buf = base.ReplaceTags(buf, iterateItems, isHtml);

            // All disk tags come from this one item, and they stay unreplaced when it is null.
            var firstItem = GetFirstItemResultModel();

            if (firstItem != null)
            {
                // {NET_NAME} and {PATH} both resolve to the item key. Each tag includes its
                // closing brace, so {USED_SPACE} never matches inside {USED_SPACE_PERCENT}.
                if (buf.Contains("{DISK}")) buf = buf.Replace("{DISK}", firstItem.Caption);
                if (buf.Contains("{NET_NAME}")) buf = buf.Replace("{NET_NAME}", firstItem.Key);
                if (buf.Contains("{PATH}")) buf = buf.Replace("{PATH}", firstItem.Key);
                if (buf.Contains("{SIZE}")) buf = buf.Replace("{SIZE}", firstItem.SizeString);
                if (buf.Contains("{USED_SPACE}")) buf = buf.Replace("{USED_SPACE}", firstItem.UsedSpaceString);
                if (buf.Contains("{USED_SPACE_PERCENT}")) buf = buf.Replace("{USED_SPACE_PERCENT}", firstItem.PercentUsedString);
                if (buf.Contains("{FREE_SPACE}")) buf = buf.Replace("{FREE_SPACE}", firstItem.FreeSpaceString);
                if (buf.Contains("{FREE_SPACE_PERCENT}")) buf = buf.Replace("{FREE_SPACE_PERCENT}", firstItem.PercentFreeString);
                if (buf.Contains("{LAST_KNOWN_USED_SPACE}")) buf = buf.Replace("{LAST_KNOWN_USED_SPACE}", firstItem.LastKnownUsedSpaceString);
                if (buf.Contains("{DELTA_SIZE}")) buf = buf.Replace("{DELTA_SIZE}", firstItem.DeltaSizeString);
                if (buf.Contains("{DELTA_PERCENT}")) buf = buf.Replace("{DELTA_PERCENT}", firstItem.DeltaPercentString);
                if (buf.Contains("{THRESHOLD}")) buf = buf.Replace("{THRESHOLD}", firstItem.Threshold);

            }

            return buf;
        }
    }
}
