/*
 * Stores HostModel records in Hosts.dat and adds a lookup of the hosts assigned to a group.
 */
using System;
using XPlatformShared.IO;
using ServerManagerLibrary;
using System.Collections.Generic;

namespace ServerManagerService
{
	public class HostsDat : BasePkNameModelDat<HostModel>
	{
		protected override DatFileTypes FileType { get { return DatFileTypes.Hosts; } }
		public HostsDat() : base("Hosts.dat") { }

        /// <summary>
        /// Returns a new list that holds the stored host instances themselves, so changing them
        /// changes the store. An unknown group gives an empty list.
        /// </summary>
        public List<HostModel> GetAssignedModels(UInt32 groupId)
        {
            var temp = new List<HostModel>();
            lock (synchObject)
            {
                foreach (var hostModel in items.Values)
                {
                    if (hostModel.GroupAssignmentsModel.ContainsId(groupId))
                    {
                        temp.Add(hostModel);
                    }
                }
            }
            return temp;
        }
    }
}
