/*
 * Holds what an agent reports about one host, keyed by the host's id, and writes it to and reads
 * it from a binary stream. SerializeIn reads the fields in exactly the order SerializeOut writes
 * them, after the base part. A field added to one must therefore be added at the same place in the
 * other. The three monitor results and the two dates may be absent. LastError sits behind a
 * presence flag so that null survives the round trip.
 */
using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// What an agent reports about its host: operating system, addresses, processor, memory and
    /// disks.
    /// </summary>
    [Serializable]
    public class HostInventoryModel : BasePkIdModel
    {
        public string OSVersion { get; set; }
        public string OSBulidNumber { get; set; }
        public string Locale { get; set; }
        public string MacAddress { get; set; }
        public string LocalIp { get; set; }
        public string RemoteIp { get; set; }
        public CpuMonitorResultModel CpuMonitorRM { get; set; }
        public MemoryMonitorResultModel MemoryMonitorRM { get; set; }
        public DiskSpaceMonitorResultModel DiskSpaceMonitorRM { get; set; }
        /// <summary>The error of the last inventory, if it failed.</summary>
        public string LastError { get; set; }
        /// <summary>How many templates the host had when it was last inventoried.</summary>
        public int TemplateCount { get; set; }
        public DateTime? LastInventory { get; set; }
        /// <summary>When the host's agent last connected.</summary>
        public DateTime? LastConnection { get; set; }

        public HostInventoryModel() { }
        /// <summary>
        /// Copies only the host's id; every reported field stays null or zero until it is filled
        /// in.
        /// </summary>
        public HostInventoryModel(HostModel host) { Id = host.Id; }
        public HostInventoryModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            OSVersion = br.ReadString();
            OSBulidNumber = br.ReadString();
            Locale = br.ReadString();
            MacAddress = br.ReadString();
            LocalIp = br.ReadString();
            RemoteIp = br.ReadString();
            // The casts rely on SerializeOut writing the CPU, memory and disk results in this same
            // order, each of which may be null.
            CpuMonitorRM = (CpuMonitorResultModel)br.ReadNullableSerializable();
            MemoryMonitorRM = (MemoryMonitorResultModel)br.ReadNullableSerializable();
            DiskSpaceMonitorRM = (DiskSpaceMonitorResultModel)br.ReadNullableSerializable();
            // The flag ahead of LastError lets a null error come back as null rather than as a
            // string.
            LastError = br.ReadBoolean() ? br.ReadString() : null;
            TemplateCount = br.ReadInt32();
            LastInventory = br.ReadNullableDateTime();
            LastConnection = br.ReadNullableDateTime();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(OSVersion);
            bw.WriteString(OSBulidNumber);
            bw.WriteString(Locale);
            bw.WriteString(MacAddress);
            bw.WriteString(LocalIp);
            bw.WriteString(RemoteIp);
            bw.WriteNullableSerializable(CpuMonitorRM);
            bw.WriteNullableSerializable(MemoryMonitorRM);
            bw.WriteNullableSerializable(DiskSpaceMonitorRM);
            // This flag is read back at SerializeIn's LastError step; the string follows it only
            // when present.
            bw.Write(LastError != null);
            if (LastError != null)
                bw.Write(LastError);
            bw.Write(TemplateCount);
            bw.WriteNullableDateTime(LastInventory);
            bw.WriteNullableDateTime(LastConnection);
        }
    }
}
