/*
 * Stores TemplateModel records in Templates.dat. It adds filtered lookups by template type, by
 * schedule reference and by group assignment. Each lookup scans items under synchObject and
 * returns a new list. The list holds the stored instances, not copies.
 */
using System;
using System.Collections.Generic;
using ServerManagerLibrary;
using XPlatformShared.IO;

namespace ServerManagerService
{
	public class TemplatesDat : BasePkNameModelDat<TemplateModel>
	{
        protected override DatFileTypes FileType { get { return DatFileTypes.Templates; } }
        public TemplatesDat() : base("Templates.dat") { }

        /// <summary>
        /// Matches the template type exactly and returns an empty list when none match.
        /// </summary>
        public List<TemplateModel> GetItems(TemplateTypes type)
        {
            var temp = new List<TemplateModel>();
            lock (synchObject)
            {
                foreach (var model in items.Values)
                {
                    if (model.Type == type)
                    {
                        temp.Add(model);
                    }
                }
            }
            return temp;
        }

        /// <summary>
        /// Whether a template counts as referencing the schedule is decided by
        /// TemplateModel.References.
        /// </summary>
        public List<TemplateModel> GetAllReferencingItems(ScheduleModel scheduleModel)
        {
            var temp = new List<TemplateModel>();
            lock (synchObject)
            {
                foreach (var model in items.Values)
                {
                    if (model.References(scheduleModel))
                    {
                        temp.Add(model);
                    }
                }
            }
            return temp;
        }

        public List<TemplateModel> GetAssignedModels(UInt32 groupId)
        {
            var temp = new List<TemplateModel>();
            lock (synchObject)
            {
                foreach (var templateModel in items.Values)
                {
                    if (templateModel.GroupAssignmentsModel.ContainsId(groupId))
                    {
                        temp.Add(templateModel);
                    }
                }
            }
            return temp;
        }

        /// <summary>
        /// Scans all templates once per group id, so results come in the order of groupIds. A
        /// template assigned to two of the listed groups appears twice, and a repeated id in
        /// groupIds also repeats its matches.
        /// </summary>
        public List<TemplateModel> GetAssignedModels(List<UInt32> groupIds)
        {
            var temp = new List<TemplateModel>();
            lock (synchObject)
            {
                foreach (var groupId in groupIds)
                {
                    foreach (var templateModel in items.Values)
                    {
                        if (templateModel.GroupAssignmentsModel.ContainsId(groupId))
                        {
                            temp.Add(templateModel);
                        }
                    }
                }
            }
            return temp;
        }
    }
}
