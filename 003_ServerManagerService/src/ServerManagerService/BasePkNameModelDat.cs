/*
 * Keeps id-keyed models together with a second index keyed by lowercased Name, so names stay
 * unique regardless of case and can be looked up directly. SetItem and DeleteItem change the
 * inherited items under synchObject, update name_items under its own lock, and save only when
 * asked. The constructor builds the name index from the base's Items.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Collections.Generic;

namespace ServerManagerService
{
	public abstract class BasePkNameModelDat<T> : BaseIdDat<T> where T : BasePkNameModel
	{
		private const byte VERSION_0 = 0;

		protected override byte Version { get { return VERSION_0; } }

		/// <summary>
		/// Maps each lowercased name to its model; when two models share a name, only the first one
		/// is kept.
		/// </summary>
		private Dictionary<string, T> name_items = new Dictionary<string, T>();

		protected BasePkNameModelDat(string fileName) : base(fileName, true)
		{
			T[] items = Items;
			lock (name_items)
			{
				foreach (T model in items)
				{
					string key = model.Name.ToLower();
					if (!name_items.ContainsKey(key))
					{
						name_items.Add(key, model);
					}
				}
			}
		}

		public override T DeleteItem(uint id, bool save = true)
		{
			T model = default(T);
			lock (synchObject)
			{
				model = items[id];
				if (items.Remove(id))
				{
					Delete(model.Name);
					isDirty = true;
				}

				if (save) { Save(); }
			}
			return model;
		}

		public override void SetItem(T model, bool save = true)
		{
			lock (synchObject)
			{
				if (!items.ContainsKey(model.Id))
				{
					if (items.Count == int.MaxValue) { throw new Exception(Resources.ERROR_MAX_NUMBER); }
					if (Contains(model.Name)) { throw new Exception(Resources.ERROR_NAME_IN_USE); }

					// New ids come from GetNextId and are drawn again until one is unused.
					model.Id = GetNextId();
					while (items.ContainsKey(model.Id))
					{
						model.Id = GetNextId();
					}

					items.Add(model.Id, model);
					Add(model);
					isDirty = true;
				}
				else
				{
					// An existing item may keep its own name; there is a conflict only if another
					// id holds the same name.
					if (NameInUse(model)) { throw new Exception(Resources.ERROR_NAME_IN_USE); }

					T oldModel = items[model.Id];
					// On a rename, the old key is dropped before Add so the index no longer maps
					// the old name.
					if (oldModel.Name != model.Name)
					{
						Delete(oldModel.Name);
					}
					items[model.Id].Copy(model);
					Add(items[model.Id]);
					isDirty = true;
				}

				if (save) { Save(); }
			}
		}

		public T GetItem(string name)
		{
			string key = name.ToLower();
			lock (name_items)
			{
				if (name_items.ContainsKey(key))
				{
					return name_items[key];
				}
				return default(T);
			}
		}

		private bool Contains(string name)
		{
			string key = name.ToLower();
			lock (name_items)
			{
				return name_items.ContainsKey(key);
			}
		}

		private bool NameInUse(T model)
		{
			T tmp = GetItem(model.Name);
			return tmp != null && tmp.Id != model.Id;
		}

		private void Add(T model)
		{
			string key = model.Name.ToLower();
			lock (name_items)
			{
				if (!name_items.ContainsKey(key))
				{
					name_items.Add(key, model);
				}
			}
		}

		private void Delete(string name)
		{
			string key = name.ToLower();
			lock (name_items)
			{
				if (name_items.ContainsKey(key))
				{
					name_items.Remove(key);
				}
			}
		}
	}
}
