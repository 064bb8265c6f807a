/*
 * Stores GroupModel items that form a tree through ParentId, where 0 means no parent. SerializeIn
 * reads a ushort count followed by that many models, then sets ParentId to 0 on any group whose
 * chain of parents loops or reaches a missing id. SetItem keeps names unique, ignoring case, among
 * groups with the same Type and parent. GetChildren and GetItems read the tree under synchObject.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerManagerService
{
	public class GroupsDat : BaseIdDat<GroupModel>
	{
		private const byte VERSION_0 = 0;

		protected override DatFileTypes FileType { get { return DatFileTypes.SGroups; } }
		protected override byte Version { get { return VERSION_0; } }

		public GroupsDat(string fileName) : base(fileName, true)	{}

		protected override void SerializeIn(BinaryReader br)
		{
			lock (synchObject)
			{
				base.SerializeIn(br);
				items.Clear();
				ushort c = br.ReadUInt16();
				for (ushort n = 0; n < c; ++n)
				{
					GroupModel model = new GroupModel(br);
					items.Add(model.Id, model);
				}

				// Verify that no group contains an invalid parent
				foreach (GroupModel model in items.Values)
				{
					// Each check starts with a new visited list. For example, with A under B and B
					// under A: checking A visits B, then A, then meets B again, so A's ParentId
					// becomes 0; B is then checked against the updated A and stays under it.
					if (!IsParentModelValid(model, new List<GroupModel>()))
					{
						model.ParentId = 0;
					}
				}
			}
		}

		/// <summary>
		/// Walks ParentId upward and returns true on reaching 0. It returns false for a group that
		/// is its own parent, a parent id that is missing, or a parent already in tmp.
		/// </summary>
		private bool IsParentModelValid(GroupModel model, List<GroupModel> tmp)
		{
			if (model.ParentId == 0) { return true; }
			if (model.ParentId == model.Id) { return false; }

			if (!items.ContainsKey(model.ParentId)) { return false; }
			GroupModel parent = items[model.ParentId];
			if (tmp.Contains(parent)) { return false; }

			tmp.Add(parent);
			return IsParentModelValid(parent, tmp);
		}

		protected override void SerializeOut(BinaryWriter bw)
		{
			lock (synchObject)
			{
				base.SerializeOut(bw);
				bw.Write((ushort) items.Count);
				foreach (GroupModel model in items.Values)
				{
					model.SerializeOut(bw);
				}
			}
		}

		public override void SetItem(GroupModel model, bool save = true)
		{
			lock (synchObject)
			{
				if (!items.ContainsKey(model.Id))
				{
					if (items.Count == int.MaxValue) { throw new Exception(Resources.ERROR_MAX_NUMBER); }
					// A new group may share a name only with groups of another Type or another
					// parent.
					if (items.Values.Where(i => i.Type == model.Type && i.ParentId == model.ParentId && string.Compare(i.Name, model.Name, true) == 0).Count() > 0) { throw new Exception(Resources.ERROR_NAME_IN_USE); }

					model.Id = GetNextId();
					while (items.ContainsKey(model.Id))
					{
						model.Id = GetNextId();
					}

					items.Add(model.Id, model);
					isDirty = true;
				}
				else
				{
					if (items.Values.Where(i => i.Id != model.Id && i.Type == model.Type && i.ParentId == model.ParentId && string.Compare(i.Name, model.Name, true) == 0).Count() > 0) { throw new Exception(Resources.ERROR_NAME_IN_USE); }

					items[model.Id].Copy(model);
					isDirty = true;
				}

				if (save) { Save(); }
			}
		}

		public GroupModel GetItem(ExplorerObjectTypes type, uint parentId, string name)
		{
			lock (synchObject)
			{
				foreach (GroupModel model in items.Values)
				{
					if (model.Type == type && model.ParentId == parentId && string.Compare(model.Name, name, true) == 0) { return model; }
				}
				return null;
			}
		}

		/// <summary>
		/// Id 0 yields a new empty GroupModel in its place, unknown ids are skipped, and the
		/// results keep the order of ids.
		/// </summary>
		public override List<GroupModel> GetItems(List<uint> ids)
		{
			lock (synchObject)
			{
				List<GroupModel> models = new List<GroupModel>();

				foreach (uint id in ids)
				{
					if (id == 0)
					{
						models.Add(new GroupModel());
					}
					else if (items.ContainsKey(id))
					{
						GroupModel model = items[id];
						if (model != null) { models.Add(model); }
					}
				}

				return models;
			}
		}

		public List<GroupModel> GetChildren(uint id)
		{
			lock (synchObject)
			{
				// Children are sorted by Name; passing 0 returns the top-level groups.
				return items.Values.Where(i => i.ParentId == id).OrderBy(i => i.Name).ToList();
			}
		}
	}
}
