using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A folder mask to watch for changes: which changes, and whether a change raises the
    /// monitor's state to TriggerLevelType.
    /// </summary>
    [Serializable]
    public class DirectoryWatcherMonitorItemModel : DirectoryItemModel
    {
        /// <summary>The watched changes as one set of flags (the 2018 form).</summary>
        public WatcherChangeTypes WatcherChangeTypes
        {
            get => (WatchChange ? WatcherChangeTypes.Changed : 0) | (WatchCreated ? WatcherChangeTypes.Created : 0) | (WatchDeleted ? WatcherChangeTypes.Deleted : 0) | (WatchRenamed ? WatcherChangeTypes.Renamed : 0);
            set
            {
                WatchChange = value.HasFlag(WatcherChangeTypes.Changed);
                WatchCreated = value.HasFlag(WatcherChangeTypes.Created);
                WatchDeleted = value.HasFlag(WatcherChangeTypes.Deleted);
                WatchRenamed = value.HasFlag(WatcherChangeTypes.Renamed);
            }
        }
        
        public bool WatchChange { get; set; } = true;
        public bool WatchCreated { get; set; } = true;
        public bool WatchDeleted { get; set; } = true;
        public bool WatchRenamed { get; set; } = true;
        public bool SetState { get; set; }
        public TriggerLevelTypes TriggerLevelType { get; set; } = TriggerLevelTypes.Warning;

        public DirectoryWatcherMonitorItemModel() { }
        public DirectoryWatcherMonitorItemModel(string name) : base(name) { }
        public DirectoryWatcherMonitorItemModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            WatchChange = br.ReadBoolean();
            WatchCreated = br.ReadBoolean();
            WatchDeleted = br.ReadBoolean();
            WatchRenamed = br.ReadBoolean();
            SetState = br.ReadBoolean();
            TriggerLevelType = (TriggerLevelTypes)br.ReadByte();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(WatchChange);
            bw.Write(WatchCreated);
            bw.Write(WatchDeleted);
            bw.Write(WatchRenamed);
            bw.Write(SetState);
            bw.Write((byte)TriggerLevelType);
        }
    }

    /// <summary>
    /// Watches folders for changes as they happen.
    /// </summary>
    [Serializable]
    public class DirectoryWatcherMonitorModel : DirectorySystemBaseModel<DirectoryWatcherMonitorItemModel>
    {
        public DirectoryWatcherMonitorModel() { }
        public DirectoryWatcherMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.DirectoryWatcher;
    }

    /// <summary>
    /// A watched folder, or a change in it: what changed (ChangeType), the path, the old path of
    /// a rename, and the meta data sent with the actions.
    /// </summary>
    [Serializable]
    public class DirectoryWatcherMonitorItemResultModel : BaseFileResultModel
    {
        /// <summary>What changed; null for the result of the folder itself (no change).</summary>
        public WatcherChangeTypes? ChangeType { get; set; }
        public string TargetPath { get; set; }
        public string OldPath { get; set; }

        public string ChangeTypeString => ChangeType?.ToString();

        /// <summary>The headings of the CSV export of a change, matching ToRow.</summary>
        public string[] GetColumnHeaders() => new[] { Resources.CHANGE_TYPE, Resources.TEMPLATE_DIRECTORY_WATCHER_PATH, Resources.TEMPLATE_DIRECTORY_WATCHER_OLD_PATH };

        public object[] ToRow() => new object[] { ChangeTypeString, TargetPath, OldPath };

        public DirectoryWatcherMonitorItemResultModel() { }
        public DirectoryWatcherMonitorItemResultModel(BinaryReader br) : base(br) { }
        public DirectoryWatcherMonitorItemResultModel(string mask, string directory) : base(mask, directory) { }

        public DirectoryWatcherMonitorItemResultModel(string mask, string directory, ResultState state, string message) : base(mask, directory)
        {
            State = state;
            Message = message;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ChangeType = br.ReadBoolean() ? (WatcherChangeTypes?)br.ReadInt32() : null;
            TargetPath = ReadNullableString(br);
            OldPath = ReadNullableString(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(ChangeType.HasValue);
            if (ChangeType.HasValue)
                bw.Write((int)ChangeType.Value);
            WriteNullableString(bw, TargetPath);
            WriteNullableString(bw, OldPath);
        }
    }

    /// <summary>
    /// The watched folders and their last changes.
    /// </summary>
    [Serializable]
    public class DirectoryWatcherMonitorResultModel : BaseListCollectionResultModel
    {
        public DirectoryWatcherMonitorResultModel() { }
        public DirectoryWatcherMonitorResultModel(BinaryReader br) : base(br) { }
        public DirectoryWatcherMonitorResultModel(DirectoryWatcherMonitorResultModel model) : base(model) { }

        /// <summary>The first item result of the mask, or null.</summary>
        public BaseItemResultModel Get(string key)
        {
            return Items.Select(i => i.ResultModel).OfType<BaseItemResultModel>().FirstOrDefault(i => i.Key == key);
        }
    }
}
