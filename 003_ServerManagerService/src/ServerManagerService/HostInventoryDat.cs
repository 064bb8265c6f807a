/*
 * Stores HostInventoryModel items by id in HostInventory.dat as file type SHostInventory at
 * version 0, leaving storage and serialization to BaseIdDat.
 */
using System;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
	public class HostInventoryDat : BaseIdDat<HostInventoryModel>
	{
		private const byte VERSION_0 = 0;

		public HostInventoryDat() : base("HostInventory.dat", true) { }

		protected override DatFileTypes FileType { get { return DatFileTypes.SHostInventory; } }
		protected override byte Version { get { return VERSION_0; } }
	}
}
