namespace ServerManagerService
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using ServerManagerLibrary;
	using XPlatformShared.Data;

	/// <summary>
	/// Data for action alerts on Account Lock Out
	/// </summary>
	public class AccountLockoutMonitorActionData : MonitorActionData
    {
		/// <summary>
		/// Monitor Result model for Account Lockout monitor
		/// </summary>
		public AccountLockoutMonitorResultModel TypeResultModel;

		/// <summary>
		/// Previous Result for an edge action
		/// </summary>
		public AccountLockoutMonitorResultModel PreviousResult;

		/// <summary>
		/// Initializes a new instance of the <see cref="AccountLockoutMonitorActionData" /> class
		/// </summary>
		/// <param name="state">State of execution</param>
		/// <param name="monitor">The monitor in execution</param>
		/// <param name="srm">The evaluated State Result Model</param>
		public AccountLockoutMonitorActionData(ExecutableState state, BaseMonitor monitor, SResultModel srm) : base(state, monitor.Model)
		{
			// The cast throws if srm holds another result model type.
			this.TypeResultModel = (AccountLockoutMonitorResultModel)srm.ResultModel;

			// State (to email) is the most critical of all.
			// if an account gets unlocked, but there is another one thats locked, action sends locked event
			this.ResultState = srm.State;
			foreach (SResultModel x in this.TypeResultModel.ResultItems)
			{
				if (x.ResultModel is AccountLockoutMonitorItemResultModel item)
				{
					if (item.IsLocked)
					{
						this.ResultState = ResultState.Locked;
						break;
					}
					else
					{
						this.ResultState = ResultState.Unlocked;
					}
				}
			}

			this.shortMessage = srm.TriggerMessage;
		}

		/// <summary>Replaces predefined tags in the text with corresponding action data values</summary>
		/// <param name="buf">Text with tags to replace</param>
		/// <returns>Text with tags replaced with applicable alert data</returns>
		public override string ReplaceTags(string buf)
		{
			var p = new TextMessageParser(buf);
			return p.ReplaceTags(this);
		}

		/// <summary>
		/// Gets datatable for the result
		/// </summary>
		/// <param name="isHtml">If it is for html</param>
		/// <returns>Datatable</returns>
		public override IEnumerable<DataTableEx> GetDataTables(bool isHtml = false)
		{
			var dts = new List<DataTableEx>();
			var dtLocked = new DataTableEx(Resources.LOCKED_ACCOUNTS);
			dtLocked.AddColumn(Resources.USERNAME, DataTableDataTypes.String);
			dtLocked.AddColumn(Resources.TIME_LOCKED, DataTableDataTypes.Date);

			var dtUnlocked = new DataTableEx(Resources.UNLOCKED_ACCOUNTS);
			dtUnlocked.AddColumn(Resources.USERNAME, DataTableDataTypes.String);
			dtUnlocked.AddColumn(Resources.UNLOCKED_AT, DataTableDataTypes.Date);

			dts.Add(dtLocked);
			dts.Add(dtUnlocked);

			// Items that are not account results are skipped; an account goes into one table only.
			foreach (SResultModel resultModel in this.TypeResultModel.ResultItems)
			{
				if (resultModel.ResultModel is AccountLockoutMonitorItemResultModel item)
				{
					// Append each account to the table matching its lock state
					if (item.IsLocked)
					{
						// Locked rows use LockoutTime; unlocked rows use EndTime.
						dtLocked.AddRow(new object[] { item.Key, item.LockoutTime });
					}
					else
					{
						dtUnlocked.AddRow(new object[] { item.Key, item.EndTime });
					}
				}
			}

			// Locked comes first, then unlocked; both tables are returned even when empty.
			return dts.ToArray();
		}

		/// <summary>
		/// Replace the tags with data in alert action data
		/// </summary>
		/// <param name="buf">Buffer</param>
		/// <param name="iterateItems">True if need to iterate items</param>
		/// <param name="isHtml">If its in Html</param>
		/// <returns>Value</returns>
		public override string ReplaceTags(string buf, bool iterateItems, bool isHtml)
		{
			// Base tags are replaced first, so {USER} is filled in only when it is still present
			// afterwards.
			buf = base.ReplaceTags(buf, iterateItems, isHtml);

			if (buf.Contains("{USER}"))
			{
				// For HTML, the key list goes through ToHtml(true) before it is inserted.
				buf = buf.Replace("{USER}", isHtml ? this.TypeResultModel.CommaSeperatedKeys.ToHtml(true) : this.TypeResultModel.CommaSeperatedKeys);
			}

			return buf;
		}
	}
}
