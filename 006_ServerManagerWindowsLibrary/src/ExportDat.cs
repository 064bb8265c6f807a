/*
 * Holds a Windows export file as lists of schedule, filter, action, data provider, directory
 * service, template, report and host models, and reads or writes them after the BaseDat header.
 * Each section is an Int32 count followed by that many models. SerializeIn and SerializeOut must
 * visit the sections in the same order for a file to round-trip.
 */
using System;
using System.Collections.Generic;
using System.IO;

using XPlatformShared;

using ServerManagerLibrary;

namespace ServerManagerWindowsLibrary
{
    /// <summary>
    /// Export Dat File class (.dat)
    /// </summary>
    public class ExportDat : BaseDat
    {
        /// <summary>
        /// Version and FileType are supplied to BaseDat, which handles the header they describe.
        /// </summary>
        protected override byte Version
        { get { return VERSION_1; } }

        private const byte VERSION_1 = (byte)1;

        protected override DatFileTypes FileType
        { get { return DatFileTypes.ExportDatWindows; } }

        public List<FilterModel> FilterModels { get; private set; } = new List<FilterModel>();
        public List<ActionModel> ActionModels { get; private set; } = new List<ActionModel>();
        public List<ScheduleModel> ScheduleModels { get; private set; } = new List<ScheduleModel>();

        public List<HostModel> HostModels { get; private set; } = new List<HostModel>();

        public List<DirectoryServiceModel> DirectoryServiceModels { get; private set; } = new List<DirectoryServiceModel>();
        public List<DataProviderModel> DataProviderModels { get; private set; } = new List<DataProviderModel>();

        public List<TemplateModel> TemplateModels { get; private set; } = new List<TemplateModel>();
        public List<ReportModel> ReportModels { get; private set; } = new List<ReportModel>();

        public ExportDat(FileInfo fi) : base(fi)
        {
            // A new export starts dirty, so it counts as changed even before any model is added.
            isDirty = true;
        }

        /// <summary>
        /// Read order is schedules, filters, actions, data providers, directory services,
        /// templates, reports, then hosts, which differs from the order of the property
        /// declarations. Any new section must be added at the same position here and in
        /// SerializeOut. Models are appended to the existing lists rather than replacing them, and
        /// a zero or negative count reads no models for that section.
        /// </summary>
        protected override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            int count;

            count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                ScheduleModels.Add(new ScheduleModel(br));
            }

            count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                FilterModels.Add(new FilterModel(br));
            }

            count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                ActionModels.Add(new ActionModel(br));
            }

            count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                DataProviderModels.Add(new DataProviderModel(br));
            }

            count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                DirectoryServiceModels.Add(new DirectoryServiceModel(br));
            }

            count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                TemplateModels.Add(new TemplateModel(br));
            }

            count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                ReportModels.Add(new ReportModel(br));
            }

            count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                HostModels.Add(new HostModel(br));
            }
        }

        /// <summary>
        /// Writes the same sections in the same order that SerializeIn reads, each count taken from
        /// the list just before its models.
        /// </summary>
        protected override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);

            bw.Write(ScheduleModels.Count);
            foreach (ScheduleModel sm in ScheduleModels)
            {
                sm.SerializeOut(bw);
            }

            bw.Write(FilterModels.Count);
            foreach (FilterModel fm in FilterModels)
            {
                fm.SerializeOut(bw);
            }

            bw.Write(ActionModels.Count);
            foreach (ActionModel am in ActionModels)
            {
                am.SerializeOut(bw);
            }

            bw.Write(DataProviderModels.Count);
            foreach (DataProviderModel dpm in DataProviderModels)
            {
                dpm.SerializeOut(bw);
            }

            bw.Write(DirectoryServiceModels.Count);
            foreach (DirectoryServiceModel dsm in DirectoryServiceModels)
            {
                dsm.SerializeOut(bw);
            }

            bw.Write(TemplateModels.Count);
            foreach (TemplateModel tm in TemplateModels)
            {
                tm.SerializeOut(bw);
            }

            bw.Write(ReportModels.Count);
            foreach (ReportModel rm in ReportModels)
            {
                rm.SerializeOut(bw);
            }

            bw.Write(HostModels.Count);
            foreach (HostModel hm in HostModels)
            {
                hm.SerializeOut(bw);
            }
        }
    }
}
