/*
 * Stores data provider configurations keyed by id. It keeps at most one provider in each of the
 * Primary, Archive and History roles. Lookups by role or name scan items under synchObject. Any
 * insert or update passes through SetItemAndGetUpdatedItems, which checks that names are unique,
 * gives new ids and demotes other holders of the same role. It returns the demoted providers so
 * callers can act on them.
 */
using System;
using System.Linq;
using XPlatformShared.IO;
using ServerManagerLibrary;
using System.Collections.Generic;
using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
	public class DataProvidersDat : BaseIdDat<DataProviderModel>
	{
		const byte VERSION_1 = 1;

		protected override DatFileTypes FileType { get { return DatFileTypes.DataProviders; } }
		protected override byte Version { get { return VERSION_1; } }

		public DataProvidersDat() : base("DataProviders.dat", true) { }

		/// <summary>
		/// Throws when no provider has the Primary role. ArchiveModel does the same for Archive,
		/// while HistoryModel returns null instead.
		/// </summary>
		public DataProviderModel PrimaryModel
		{
			get
			{
				lock (synchObject)
				{
					foreach (var item in items.Values)
					{
						if (item.TypeModel.Role == DataProviderRoleTypes.Primary)
						{
							return item;
						}
					}
					throw new Exception(Resources.LOG_REPOSITORY_NOT_CONFIGURED);
				}
			}
		}

		public DataProviderModel ArchiveModel
		{
			get
			{
				lock (synchObject)
				{
					foreach (var item in items.Values)
					{
						if (item.TypeModel.Role == DataProviderRoleTypes.Archive)
						{
							return item;
						}
					}
					throw new Exception(Resources.LOG_REPOSITORY_ARCHIVE_NOT_CONFIGURED);
				}
			}
		}

		public DataProviderModel HistoryModel
		{
			get
			{
				lock (synchObject)
				{
					foreach (var item in items.Values)
					{
						if (item.TypeModel.Role == DataProviderRoleTypes.History)
						{
							return item;
						}
					}
					return null;
				}
			}
		}

		/// <summary>
		/// True when any provider holds the Primary role. The Archive and History checks below work
		/// the same way.
		/// </summary>
		public bool IsPrimaryValid
		{
			get
			{
				lock (synchObject)
				{
					foreach (var item in items.Values)
					{
						if (item.TypeModel.Role == DataProviderRoleTypes.Primary)
						{
							return true;
						}
					}
					return false;
				}
			}
		}

		public bool IsArchiveValid
		{
			get
			{
				lock (synchObject)
				{
					foreach (var item in items.Values)
					{
						if (item.TypeModel.Role == DataProviderRoleTypes.Archive)
						{
							return true;
						}
					}
					return false;
				}
			}
		}

		public bool IsHistoryValid
		{
			get
			{
				lock (synchObject)
				{
					foreach (var item in items.Values)
					{
						if (item.TypeModel.Role == DataProviderRoleTypes.History)
						{
							return true;
						}
					}
					return false;
				}
			}
		}

		/// <summary>
		/// Returns the first provider with an exactly equal name, or null.
		/// </summary>
		public DataProviderModel GetItem(string name)
		{
			lock (synchObject)
			{
				foreach (var item in items)
				{
					if (item.Value.Name == name)
					{
						return item.Value;
					}
				}
			}
			return null;
		}

		public DataProviderModel GetEquivalent(DataProviderModel dataProviderCfg)
		{
			lock (synchObject)
			{
				foreach (var item in items.Values)
				{
					if (item.IsEquivalent(dataProviderCfg))
					{
						return item;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Discards the list of demoted providers.
		/// </summary>
		public override void SetItem(DataProviderModel model, bool save)
		{
			SetItemAndGetUpdatedItems(model, save);
		}

		public IList<DataProviderModel> SetItemAndGetUpdatedItems(DataProviderModel model, bool save)
		{
			var updatedModels = new List<DataProviderModel>();
			lock (synchObject)
			{
				// Any id not already stored, including one the caller supplied, is treated as new
				// and replaced with a generated one.
				if (!items.ContainsKey(model.Id))
				{
					if (items.Count == int.MaxValue)
					{
						throw new Exception(Resources.ERROR_MAX_NUMBER);
					}

					//it could have been renamed
					if (items.Where(i => i.Value.Name == model.Name).Select(i => i.Value).Count() > 0)
					{
						throw new Exception(Resources.ERROR_NAME_IN_USE);
					}

					model.Id = GetNextId();
					//do this, since we may have thrown away the ID being used
					while (items.ContainsKey(model.Id))
					{
						model.Id = GetNextId();
					}

					// The caller's model instance itself is stored, so later changes to it affect
					// the store.
					items.Add(model.Id, model);
					isDirty = true;
				}
				else
				{
					//it could have been renamed
					if (items.Where(i => i.Value.Id != model.Id && i.Value.Name == model.Name).Select(i => i.Value).Count() > 0)
					{
						throw new Exception(Resources.ERROR_NAME_IN_USE);
					}

					// Copies into the stored instance. The caller's object does not become the
					// stored one.
					items[model.Id].Copy(model);
					isDirty = true;
				}
				// Runs in both branches. Demotions change the stored items in place but reach the
				// file only when save is true.
				updatedModels = ClearDuplicateRoles(model);
				if (save)
				{
					Save();
				}
			}
			
			return updatedModels;
		}

		/// <summary>
		/// Demotes every other holder of the model's role. Primary and Archive holders become
		/// Required, and History holders become Optional. Example: A is Primary and B is saved as
		/// Primary, so A becomes Required and the method returns [A]. Other roles demote nothing.
		/// </summary>
		private List<DataProviderModel> ClearDuplicateRoles(DataProviderModel model)
		{
			var updatedModels = new List<DataProviderModel>();
			switch (model.TypeModel.Role)
			{
				case DataProviderRoleTypes.Primary:
				{
					foreach (var item in items.Values)
					{
						if (item.Id != model.Id && item.TypeModel.Role == DataProviderRoleTypes.Primary)
						{
							item.TypeModel.Role = DataProviderRoleTypes.Required;
							updatedModels.Add(item);
						}
					}
					break;
				}

				case DataProviderRoleTypes.Archive:
				{
					foreach (var item in items.Values)
					{
						if (item.Id != model.Id && item.TypeModel.Role == DataProviderRoleTypes.Archive)
						{
							item.TypeModel.Role = DataProviderRoleTypes.Required;
							updatedModels.Add(item);
						}
					}
					break;
				}

				case DataProviderRoleTypes.History:
				{
					foreach (var item in items.Values)
					{
						if (item.Id != model.Id && item.TypeModel.Role == DataProviderRoleTypes.History)
						{
							item.TypeModel.Role = DataProviderRoleTypes.Optional;
							updatedModels.Add(item);
						}
					}
					break;
				}
			}
			return updatedModels;
		}
	}
}
