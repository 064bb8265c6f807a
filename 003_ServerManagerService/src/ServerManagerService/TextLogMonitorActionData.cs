/*
 * Exposes a text log monitor result to actions. GetDataTables turns the item results into a single
 * files table. ReplaceTags first applies the base replacements, then fills file-specific tags from
 * one representative item.
 */
using ServerManagerLibrary;
using System.Collections.Generic;
using XPlatformShared.Data;

namespace ServerManagerService
{
	public class TextLogMonitorActionData : MonitorActionData
	{
		public TextLogMonitorResultModel TypeResultModel;
		public TextLogMonitorActionData(ExecutableState state, MonitorModel container, SResultModel result) : base(state, container, result)
		{
			// The cast throws if the result model is not a TextLogMonitorResultModel.
			TypeResultModel = (TextLogMonitorResultModel)result.ResultModel;
		}
		public override IEnumerable<DataTableEx> GetDataTables(bool isHtml = false)
		{
			// Only items whose result model is a TextLogMonitorItemResultModel become rows, and
			// the table is yielded even when it has no rows.
			var table = new DataTableEx(Resources.FILES);
			table.AddColumn(Resources.LEVEL, XPlatformShared.Data.DataTableDataTypes.LeveL);
			table.AddColumn(Resources.STATUS);
			table.AddColumn(Resources.NAME);
			table.AddColumn(Resources.SIZE);
			table.AddColumn(Resources.MESSAGE);
			if (SRM.ResultModel is TextLogMonitorResultModel typeResultModel)
			{
				foreach (var item in typeResultModel.ResultItems)
				{
					if (item.ResultModel is TextLogMonitorItemResultModel itemResultModel)
					{
						table.AddRow(itemResultModel.ToRow());
					}
				}
			}
			yield return table;
		}
		/// <summary>
		/// Chooses the item described in messages. When the overall state is EXECUTION_TRIGGER or
		/// higher, it returns the first item whose state equals the overall state; below that, it
		/// returns the first text log item. It returns null if no item qualifies.
		/// </summary>
		private TextLogMonitorItemResultModel GetFirstItemResultModel()
		{
			foreach (var item in TypeResultModel.ResultItems)
			{
				if (item.ResultModel is TextLogMonitorItemResultModel itemResultModel)
				{
					if (TypeResultModel.State >= ResultState.EXECUTION_TRIGGER)
					{
						if (item.State == TypeResultModel.State)
						{
							return itemResultModel;
						}
					}
					else
					{
						return itemResultModel;
					}
				}
			}
			return null;
		}
		public override string ReplaceTags(string buf, bool iterateItems, bool isHtml)
		{
			buf = base.ReplaceTags(buf, iterateItems, isHtml);
			var TypeItemResultModel = GetFirstItemResultModel();
			if (TypeItemResultModel != null)
			{
				// {SIZE} and {FILE_SIZE} both map to the size string; when no item qualifies, all
				// of these tags are left in the text unchanged.
				if (buf.Contains("{PATH}"))
				{
					buf = buf.Replace("{PATH}", TypeItemResultModel.FileName);
				}
				if (buf.Contains("{FILENAME}"))
				{
					buf = buf.Replace("{FILENAME}", TypeItemResultModel.Caption);
				}
				if (buf.Contains("{SIZE}"))
				{
					buf = buf.Replace("{SIZE}", TypeItemResultModel.SizeString);
				}
				if (buf.Contains("{FILE_SIZE}"))
				{
					buf = buf.Replace("{FILE_SIZE}", TypeItemResultModel.SizeString);
				}
				if (buf.Contains("{THRESHOLD}"))
				{
					buf = buf.Replace("{THRESHOLD}", TypeItemResultModel.Threshold);
				}
			}
			return buf;
		}
	}
}
