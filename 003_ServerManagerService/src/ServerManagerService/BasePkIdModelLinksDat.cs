/*
 * Typed layer over BaseLinksDat that records many-to-many links between left models of type L and
 * right models of type R by their Id values. Each method turns its models into ids and calls the
 * matching base key or value operation. The lookup methods return false or an empty list for null
 * input, while the add, copy, move, remove and IsAssigned methods read Id from their arguments
 * without a null check. Methods that return models resolve ids through a BaseIdDat passed in by
 * the caller.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System.Collections.Generic;

namespace ServerManagerService
{
	public abstract class BasePkIdModelLinksDat<L, R> : BaseLinksDat where L : BasePkIdModel where R : BasePkIdModel
	{
		public BasePkIdModelLinksDat(string fileName) : base(fileName) { }

		public bool ContainsLeft(R model)
		{
			if (model == null) { return false; }
			return ContainsKeys(model.Id);
		}

		public List<L> GetAssignedLefts(R model, BaseIdDat<L> dat)
		{
			if (model == null) { return new List<L>(); }
			return dat.GetItems(GetKeys(model.Id));
		}
		public List<uint> GetAssignedLeftIds(R model)
		{
			if (model == null) { return new List<uint>(); }
			return GetKeys(model.Id);
		}

		public List<uint> GetAssignedLeftIds(List<R> models)
		{
			if (models == null) { return new List<uint>(); }
			return GetKeys(models.ToArray());
		}

		public List<uint> GetAssignedRightIds(L leftModel)
		{
			if (leftModel == null) { return new List<uint>(); }
			return GetValues(leftModel.Id);
		}
		public List<R> GetAssignedRights(L leftModel, BaseIdDat<R> dat)
		{
			if (leftModel == null) { return new List<R>(); }
			return dat.GetItems(GetValues(leftModel.Id));
		}

		public bool IsAssigned(L leftModel, R rightModel)
		{
			return IsAssigned(leftModel.Id, rightModel.Id);
		}

		public bool AddItem(L leftModel, R model, bool save = true)
		{
			return AddItem(leftModel.Id, model.Id, save);
		}

		public void CopyRight(R target, R source, bool save)
		{
			CopyValues(target.Id, source.Id, save);
		}

		public void CopyLeft(L target, L source, bool save)
		{
			CopyKeys(target.Id, source.Id, save);
		}

		/// <summary>
		/// Moves model from srcL to destL. The removal passes save false and the add passes true,
		/// so the move asks for one save at the end; with srcL null it only adds.
		/// </summary>
		public void MoveLeft(L srcL, L destL, R model)
		{
			if (srcL != null)
			{
				RemoveItem(srcL, model, false);
			}
			AddItem(destL, model, true);
		}

		public void MoveRight(R srcR, R destR, L leftModel)
		{
			if (srcR != null)
			{
				RemoveItem(leftModel, srcR, false);
			}
			AddItem(leftModel, destR, true);
		}

		public void RemoveLeft(L leftModel, bool save)
		{
			RemoveKeyItem(leftModel.Id, save);
		}

		public bool RemoveItem(L leftModel, R model, bool save = true)
		{
			return RemoveItem(leftModel.Id, model.Id, save);
		}

		public void RemoveRight(R model, bool save)
		{
			RemoveValueItem(model.Id, save);
		}
	}
}
