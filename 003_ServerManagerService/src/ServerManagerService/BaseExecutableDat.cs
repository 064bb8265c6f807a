/*
 * Adds schedule queries to a store of name-keyed models that carry an enabled flag and a schedule
 * id. Both queries walk the inherited items under synchObject and skip items that are disabled or
 * have schedule id 0, so an item is returned only when it is enabled and scheduled.
 */
using ServerManagerLibrary;
using System.Collections.Generic;

namespace ServerManagerService
{
	public abstract class BaseExecutableDat<T> : BasePkNameModelDat<T> where T : BaseExecutableModel
	{
		protected BaseExecutableDat(string fileName) : base(fileName) {}

		/// <summary>
		/// Builds a new dictionary keyed by schedule id; for example, enabled items A and B on
		/// schedule 3 and C on schedule 5 give {3: [A, B], 5: [C]}.
		/// </summary>
		public Dictionary<uint, List<T>> GetItemsGroupedBySchedule()
		{
			lock (synchObject)
			{
				Dictionary<uint, List<T>> items = new Dictionary<uint, List<T>>();
				foreach (T item in this.items.Values)
				{
					if (item.ExecutionEnabledModel.Enabled && item.SchedulesModel.ScheduleId > 0)
					{
						if (!items.ContainsKey(item.SchedulesModel.ScheduleId))
						{
							List<T> l = new List<T>();
							l.Add(item);

							items.Add(item.SchedulesModel.ScheduleId, l);
						}
						else
						{
							items[item.SchedulesModel.ScheduleId].Add(item);
						}
					}
				}
				return items;
			}
		}

		/// <summary>
		/// Passing 0 always yields an empty list, because matches also need a schedule id above 0.
		/// </summary>
		public List<T> GetItemsGroupedBySchedule(uint scheduleId)
		{
			lock (synchObject)
			{
				List<T> models = new List<T>();
				foreach (T item in this.items.Values)
				{
					if (item.SchedulesModel.ScheduleId > 0 && item.ExecutionEnabledModel.Enabled && item.SchedulesModel.ScheduleId == scheduleId)
					{
						models.Add(item);
					}
				}
				return models;
			}
		}
	}
}
