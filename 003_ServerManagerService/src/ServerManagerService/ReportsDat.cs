using System.Collections.Generic;
using System;
using ServerManagerLibrary;
using XPlatformShared.IO;

namespace ServerManagerService
{
	/// <summary>
	/// Report definitions, stored in Reports.dat.
	/// </summary>
	public class ReportsDat : BaseExecutableDat<ReportModel>
	{
        protected override DatFileTypes FileType { get { return DatFileTypes.Reports; } }
        public ReportsDat() : base("Reports.dat") { }

        /// <summary>
        /// Returns the stored reports that are assigned to the group. An unknown groupId yields an
        /// empty list.
        /// </summary>
        public List<ReportModel> GetAssignedModels(UInt32 groupId)
        {
            var temp = new List<ReportModel>();
            lock (synchObject)
            {
                foreach (var reportModel in items.Values)
                {
                    if (reportModel.GroupAssignmentsModel.ContainsId(groupId))
                    {
                        temp.Add(reportModel);
                    }
                }
            }
            return temp;
        }
    }
}
