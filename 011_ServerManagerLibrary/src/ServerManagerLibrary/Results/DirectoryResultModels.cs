/*
 * Result models for four file-system tools: a directory size monitor, a directory cleaner, a file
 * integrity monitor and a file monitor. Each tool has a list result that collects one item result
 * per folder or file, and each item result adds its own fields to BaseFileResultModel. Each item's
 * SerializeOut writes the base fields and then its own fields in a fixed order, and its
 * SerializeIn reads them back in that same order, so the two methods must be changed together. The
 * integrity and file monitor items keep a Baseline value beside each current value, and
 * GetBaseLineResultModel starts the next run's item from the baseline alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using XPlatformShared.Formatting;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Directory size monitor: one item result per folder walked.
    /// </summary>
    [Serializable]
    public class DirectorySizeMonitorResultModel : BaseListCollectionResultModel
    {
        public DirectorySizeMonitorResultModel() { }
        public DirectorySizeMonitorResultModel(BinaryReader br) : base(br) { }
        /// <summary>A copy, made by writing the model out and reading it back.</summary>
        public DirectorySizeMonitorResultModel(DirectorySizeMonitorResultModel model) { Copy(model); }
    }

    /// <summary>
    /// Size and counts of one folder (subfolders included when recursing), the size of its disk
    /// when known, and the thresholds it was checked against.
    /// </summary>
    [Serializable]
    public class DirectorySizeMonitorItemResultModel : BaseFileResultModel
    {
        public int DirectoryCount { get; set; }
        public ulong FileCount { get; set; }
        public ulong DirectorySize { get; set; }
        /// <summary>
        /// Capacity of the disk the folder is on; set only for Windows disk shares.
        /// </summary>
        public ulong? DiskSize { get; set; }
        public ulong? DirectorySizeWarningThreshold { get; set; }
        public ulong? DirectorySizeCriticalThreshold { get; set; }
        public ulong? FileCountWarningThreshold { get; set; }
        public ulong? FileCountCriticalThreshold { get; set; }
        /// <summary>The files tracked since the baseline (name, size, time), attached when processing a change failed.</summary>
        public List<Tuple<string, ulong, DateTime>> FileNames { get; set; }

        public DirectorySizeMonitorItemResultModel() { }
        public DirectorySizeMonitorItemResultModel(string mask, string directory) : base(mask, directory) { }
        /// <summary>
        /// For an item whose state and message are decided directly, such as a folder that could
        /// not be walked; the counts and sizes stay at zero and the thresholds stay null.
        /// </summary>
        public DirectorySizeMonitorItemResultModel(string mask, string directory, ResultState state, string message) : base(mask, directory)
        {
            State = state;
            Message = message;
        }
        public DirectorySizeMonitorItemResultModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// The folder's share of its disk in whole percent; 0 while the disk size is unknown.
        /// </summary>
        public int DirectorySizePercent => DiskSize.HasValue && DiskSize.Value > 0 ? (int)(100m * DirectorySize / DiskSize.Value) : 0;

        /// <summary>
        /// DirectorySizePercent multiplies by 100m, so the arithmetic is decimal and cannot
        /// overflow ulong, and the cast to int drops the fraction: a 259 GB folder on a 1000 GB
        /// disk gives 25.9, shown as "25%".
        /// </summary>
        public string DirectorySizePercentString => $"{DirectorySizePercent}%";

        public string DirectorySizeString => BinarySize.Format(DirectorySize);

        /// <summary>
        /// Reads the base fields first and then the fields below, in the order SerializeOut writes
        /// them. FileNames is neither written nor read, so it does not survive a write and
        /// read-back through these two methods.
        /// </summary>
        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            DirectoryCount = br.ReadInt32();
            FileCount = br.ReadUInt64();
            DirectorySize = br.ReadUInt64();
            DiskSize = br.ReadNullableUInt64();
            DirectorySizeWarningThreshold = br.ReadNullableUInt64();
            DirectorySizeCriticalThreshold = br.ReadNullableUInt64();
            FileCountWarningThreshold = br.ReadNullableUInt64();
            FileCountCriticalThreshold = br.ReadNullableUInt64();
        }

        /// <summary>
        /// The nullable counts and thresholds go through a Write overload for ulong?, and
        /// SerializeIn reads them with ReadNullableUInt64, so a null threshold comes back as null
        /// and not as zero.
        /// </summary>
        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(DirectoryCount);
            bw.Write(FileCount);
            bw.Write(DirectorySize);
            bw.Write(DiskSize);
            bw.Write(DirectorySizeWarningThreshold);
            bw.Write(DirectorySizeCriticalThreshold);
            bw.Write(FileCountWarningThreshold);
            bw.Write(FileCountCriticalThreshold);
        }
    }

    /// <summary>
    /// Directory cleaner: one item result per folder cleaned.
    /// </summary>
    [Serializable]
    public class DirectoryCleanerResultModel : BaseListCollectionResultModel
    {
        public DirectoryCleanerResultModel() { }
        public DirectoryCleanerResultModel(BinaryReader br) : base(br) { }
    }

    /// <summary>
    /// What the cleaner deleted in one folder, and what is left there.
    /// </summary>
    [Serializable]
    public class DirectoryCleanerItemResultModel : BaseFileResultModel
    {
        public int DirectoryCount { get; set; }
        public int NumberOfFilesDeleted { get; set; }
        public ulong SizeOfFilesDeleted { get; set; }
        /// <summary>
        /// FileCount is an int here and is written as four bytes, while the size monitor's
        /// FileCount is a ulong, so the binary layouts of the two item types are not
        /// interchangeable.
        /// </summary>
        public int FileCount { get; set; }
        public ulong DirectorySize { get; set; }

        public DirectoryCleanerItemResultModel() { }
        public DirectoryCleanerItemResultModel(string mask, string directory) : base(mask, directory) { }
        public DirectoryCleanerItemResultModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// The order here must match SerializeOut exactly. The field types must match too: the int
        /// counts are read with ReadInt32 and the sizes with ReadUInt64.
        /// </summary>
        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            DirectoryCount = br.ReadInt32();
            NumberOfFilesDeleted = br.ReadInt32();
            SizeOfFilesDeleted = br.ReadUInt64();
            FileCount = br.ReadInt32();
            DirectorySize = br.ReadUInt64();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(DirectoryCount);
            bw.Write(NumberOfFilesDeleted);
            bw.Write(SizeOfFilesDeleted);
            bw.Write(FileCount);
            bw.Write(DirectorySize);
        }
    }

    /// <summary>
    /// File integrity monitor: one item result per file.
    /// </summary>
    [Serializable]
    public class FileIntegrityMonitorResultModel : BaseListCollectionResultModel
    {
        public FileIntegrityMonitorResultModel() { }
        public FileIntegrityMonitorResultModel(BinaryReader br) : base(br) { }
    }

    /// <summary>
    /// One file's attributes as first seen (Baseline*) and as seen now; the baseline is carried
    /// from run to run.
    /// </summary>
    [Serializable]
    public class FileIntegrityMonitorItemResultModel : BaseFileResultModel
    {
        /// <summary>
        /// Most attributes come as a pair, a Baseline value from the first time the file was seen
        /// and a current value from this run, and every one is nullable so that a value that was
        /// never taken stays distinct from a default.
        /// </summary>
        public DateTime? BaselineAt { get; set; }
        public DateTime? CurrentAt { get; set; }
        public DateTime? BaselineCreated { get; set; }
        public DateTime? Created { get; set; }
        public DateTime? BaselineModified { get; set; }
        public DateTime? Modified { get; set; }
        public DateTime? BaselineAccessed { get; set; }
        public DateTime? Accessed { get; set; }
        public bool? BaselineReadOnly { get; set; }
        public bool? ReadOnly { get; set; }
        public bool? BaselineHidden { get; set; }
        public bool? Hidden { get; set; }
        public ulong? BaselineSize { get; set; }
        public ulong? Size { get; set; }
        /// <summary>
        /// The raw bytes of the file as first seen; Contents below records only whether the current
        /// bytes equal these.
        /// </summary>
        public byte[] BaselineContents { get; set; }
        /// <summary>
        /// Whether the contents equal the baseline's.
        /// </summary>
        public bool? Contents { get; set; }
        /// <summary>
        /// Hashes of the baseline and the current contents; each is written with a presence flag,
        /// so a missing hash comes back as null.
        /// </summary>
        public byte[] BaselineContentsHash { get; set; }
        public byte[] ContentsHash { get; set; }
        public List<AccessPermissionsReportItemModel> BaselineAccessPermissions { get; set; }
        public List<AccessPermissionsReportItemModel> AccessPermissions { get; set; }

        public FileIntegrityMonitorItemResultModel() { }
        public FileIntegrityMonitorItemResultModel(string mask, string fileName) : base(mask, fileName) { }
        public FileIntegrityMonitorItemResultModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// A new result for the next run that keeps only this one's key, file and baseline.
        /// </summary>
        public FileIntegrityMonitorItemResultModel GetBaseLineResultModel()
        {
            // Key is passed where the constructor takes its mask. Every current value, CurrentAt
            // and Contents start out null. The byte arrays and the permissions list are assigned
            // by reference and not copied, so the new item shares them with this one.
            return new FileIntegrityMonitorItemResultModel(Key, FileName)
            {
                BaselineAt = BaselineAt,
                BaselineCreated = BaselineCreated,
                BaselineModified = BaselineModified,
                BaselineAccessed = BaselineAccessed,
                BaselineReadOnly = BaselineReadOnly,
                BaselineHidden = BaselineHidden,
                BaselineSize = BaselineSize,
                BaselineContents = BaselineContents,
                BaselineContentsHash = BaselineContentsHash,
                BaselineAccessPermissions = BaselineAccessPermissions,
            };
        }

        /// <summary>
        /// Reads the fields as baseline/current pairs in the order SerializeOut writes them.
        /// Contents, a nullable bool, sits between the baseline contents and the two hashes.
        /// </summary>
        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            BaselineAt = br.ReadNullableDateTime();
            CurrentAt = br.ReadNullableDateTime();
            BaselineCreated = br.ReadNullableDateTime();
            Created = br.ReadNullableDateTime();
            BaselineModified = br.ReadNullableDateTime();
            Modified = br.ReadNullableDateTime();
            BaselineAccessed = br.ReadNullableDateTime();
            Accessed = br.ReadNullableDateTime();
            BaselineReadOnly = br.ReadNullableBool();
            ReadOnly = br.ReadNullableBool();
            BaselineHidden = br.ReadNullableBool();
            Hidden = br.ReadNullableBool();
            BaselineSize = br.ReadNullableUInt64();
            Size = br.ReadNullableUInt64();
            BaselineContents = ReadNullableBytes(br);
            Contents = br.ReadNullableBool();
            BaselineContentsHash = ReadNullableBytes(br);
            ContentsHash = ReadNullableBytes(br);
            BaselineAccessPermissions = ReadPermissions(br);
            AccessPermissions = ReadPermissions(br);
        }

        /// <summary>
        /// The byte arrays written here are read back by ReadNullableBytes as a presence flag, an
        /// Int32 length and the bytes, so WriteNullableByteArray has to produce that same layout.
        /// </summary>
        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteNullableDateTime(BaselineAt);
            bw.WriteNullableDateTime(CurrentAt);
            bw.WriteNullableDateTime(BaselineCreated);
            bw.WriteNullableDateTime(Created);
            bw.WriteNullableDateTime(BaselineModified);
            bw.WriteNullableDateTime(Modified);
            bw.WriteNullableDateTime(BaselineAccessed);
            bw.WriteNullableDateTime(Accessed);
            bw.Write(BaselineReadOnly);
            bw.Write(ReadOnly);
            bw.Write(BaselineHidden);
            bw.Write(Hidden);
            bw.Write(BaselineSize);
            bw.Write(Size);
            bw.WriteNullableByteArray(BaselineContents);
            bw.Write(Contents);
            bw.WriteNullableByteArray(BaselineContentsHash);
            bw.WriteNullableByteArray(ContentsHash);
            WritePermissions(bw, BaselineAccessPermissions);
            WritePermissions(bw, AccessPermissions);
        }

        /// <summary>
        /// A false flag gives null. A true flag is followed by an Int32 length and that many bytes,
        /// so a length of 0 gives an empty array rather than null. The method is internal so that
        /// FileMonitorItemResultModel reads its hashes the same way.
        /// </summary>
        internal static byte[] ReadNullableBytes(BinaryReader br)
        {
            return br.ReadBoolean() ? br.ReadBytes(br.ReadInt32()) : null;
        }

        /// <summary>
        /// A false flag gives null. A true flag is followed by a count and then that many items,
        /// each read by the item's own reader constructor, so a count of 0 gives an empty list and
        /// stays distinct from null.
        /// </summary>
        private static List<AccessPermissionsReportItemModel> ReadPermissions(BinaryReader br)
        {
            if (!br.ReadBoolean())
            {
                return null;
            }
            var list = new List<AccessPermissionsReportItemModel>();
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                list.Add(new AccessPermissionsReportItemModel(br));
            }
            return list;
        }

        /// <summary>
        /// Writes the layout ReadPermissions expects: a presence flag, then, only when a list is
        /// present, its count and each item in list order.
        /// </summary>
        private static void WritePermissions(BinaryWriter bw, List<AccessPermissionsReportItemModel> list)
        {
            bw.Write(list != null);
            if (list != null)
            {
                bw.Write(list.Count);
                foreach (var item in list)
                {
                    item.SerializeOut(bw);
                }
            }
        }
    }

    /// <summary>
    /// File monitor: one item result per file.
    /// </summary>
    [Serializable]
    public class FileMonitorResultModel : BaseListCollectionResultModel
    {
        public FileMonitorResultModel() { }
        public FileMonitorResultModel(BinaryReader br) : base(br) { }
    }

    /// <summary>
    /// One file's size, last change and hash, against the values of the previous run (Baseline*),
    /// for the size, size-change and idle-file checks.
    /// </summary>
    [Serializable]
    public class FileMonitorItemResultModel : BaseFileResultModel
    {
        /// <summary>
        /// When the file was last seen active; kept while the file stays idle.
        /// </summary>
        public DateTime? BaselineAt { get; set; }
        /// <summary>
        /// CurrentAt is set on each run, while BaselineAt stays put as long as the file is idle;
        /// GetIdleTimeSpan measures the gap between them.
        /// </summary>
        public DateTime? CurrentAt { get; set; }
        public ulong? BaselineSize { get; set; }
        public ulong? Size { get; set; }
        public DateTime? BaselineLastModified { get; set; }
        public DateTime? LastModified { get; set; }
        public byte[] BaselineContentsHash { get; set; }
        public byte[] ContentsHash { get; set; }
        /// <summary>
        /// Size thresholds the file was checked against; both are nullable and are written after
        /// the hashes, at the end of the item's layout.
        /// </summary>
        public ulong? FileSizeWarningThreshold { get; set; }
        public ulong? FileSizeCriticalThreshold { get; set; }

        public FileMonitorItemResultModel() { }
        public FileMonitorItemResultModel(string mask, string fileName) : base(mask, fileName) { }
        public FileMonitorItemResultModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// True when size, modified time and contents hash are all what they were last run.
        /// </summary>
        public bool IsFileInActive =>
            BaselineSize == Size
            && BaselineLastModified == LastModified
            && (BaselineContentsHash ?? new byte[0]).IsEquivalent(ContentsHash ?? new byte[0]);

        /// <summary>
        /// How long the file has been idle; null before it has a baseline.
        /// </summary>
        public TimeSpan? GetIdleTimeSpan()
        {
            // Both times are required, and the result is null when either is missing. For example,
            // a BaselineAt of 10:00 and a CurrentAt of 10:45 give 45 minutes idle.
            if (!BaselineAt.HasValue || !CurrentAt.HasValue)
            {
                return null;
            }
            return CurrentAt.Value - BaselineAt.Value;
        }

        /// <summary>
        /// Null while no size has been taken, so callers can tell "not measured" from zero bytes.
        /// </summary>
        public string SizeString => Size.HasValue ? BinarySize.Format(Size.Value) : null;

        /// <summary>
        /// A new result for the next run that keeps this one's key, file and baseline values.
        /// </summary>
        public FileMonitorItemResultModel GetBaseLineResultModel()
        {
            // Carries only the baseline forward. Size, LastModified, ContentsHash, CurrentAt and
            // both thresholds start out null for the next run. The hash array is shared by
            // reference with this item.
            return new FileMonitorItemResultModel(Key, FileName)
            {
                BaselineAt = BaselineAt,
                BaselineSize = BaselineSize,
                BaselineLastModified = BaselineLastModified,
                BaselineContentsHash = BaselineContentsHash,
            };
        }

        /// <summary>
        /// Uses the same field order as SerializeOut: times, sizes, modified times, hashes, then
        /// thresholds. The hashes are read through the integrity monitor's ReadNullableBytes.
        /// </summary>
        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            BaselineAt = br.ReadNullableDateTime();
            CurrentAt = br.ReadNullableDateTime();
            BaselineSize = br.ReadNullableUInt64();
            Size = br.ReadNullableUInt64();
            BaselineLastModified = br.ReadNullableDateTime();
            LastModified = br.ReadNullableDateTime();
            BaselineContentsHash = FileIntegrityMonitorItemResultModel.ReadNullableBytes(br);
            ContentsHash = FileIntegrityMonitorItemResultModel.ReadNullableBytes(br);
            FileSizeWarningThreshold = br.ReadNullableUInt64();
            FileSizeCriticalThreshold = br.ReadNullableUInt64();
        }

        /// <summary>
        /// Writes the base fields first, then each field in the order SerializeIn reads them. The
        /// nullable sizes and thresholds use the ulong? Write overload, and the hashes use
        /// WriteNullableByteArray.
        /// </summary>
        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteNullableDateTime(BaselineAt);
            bw.WriteNullableDateTime(CurrentAt);
            bw.Write(BaselineSize);
            bw.Write(Size);
            bw.WriteNullableDateTime(BaselineLastModified);
            bw.WriteNullableDateTime(LastModified);
            bw.WriteNullableByteArray(BaselineContentsHash);
            bw.WriteNullableByteArray(ContentsHash);
            bw.Write(FileSizeWarningThreshold);
            bw.Write(FileSizeCriticalThreshold);
        }
    }
}
