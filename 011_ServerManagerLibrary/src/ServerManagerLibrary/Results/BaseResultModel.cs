using System;
using System.Collections.Generic;
using System.IO;
using XPlatformShared;

namespace ServerManagerLibrary
{
    /// <summary>
    /// What one run of a monitor (or one of its items) found: its state, an exception when it
    /// failed or a threshold fired, a message and when it ran.
    /// </summary>
    [Serializable]
    public abstract class BaseResultModel : BaseModel
    {
        public ResultState State { get; set; }
        public string Message { get; set; }
        public Exception Exception { get; set; }
        public DateTime StartTime { get; set; } = DateTime.Now;
        public DateTime? EndTime { get; set; }
        /// <summary>
        /// The threshold that fired, as text for display.
        /// </summary>
        public string Threshold { get; set; }
        /// <summary>
        /// Values a report adds to the result for display (a chart, a table); not serialized.
        /// </summary>
        public Dictionary<string, object> MetaData { get; set; }

        protected BaseResultModel()
        {
        }

        protected BaseResultModel(BinaryReader br) : base(br)
        {
        }

        /// <summary>
        /// The state the result counts as: its own once set; otherwise Error when it holds an
        /// exception, OK when it finished, Unknown when it did not.
        /// </summary>
        public ResultState EffectiveState
        {
            get
            {
                if (State != ResultState.Unknown)
                {
                    return State;
                }
                if (Exception != null)
                {
                    return ResultState.Error;
                }
                return EndTime.HasValue ? ResultState.OK : ResultState.Unknown;
            }
        }

        public string DisplayMessage => Exception?.Message ?? Message;

        /// <summary>Clears the alert: the result becomes OK with the message, without an exception.</summary>
        public virtual void Clear(string message)
        {
            State = ResultState.OK;
            Message = message;
            Exception = null;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            State = (ResultState)br.ReadByte();
            Message = br.ReadBoolean() ? br.ReadString() : null;
            Exception = ReadException(br);
            StartTime = br.ReadDateTime();
            EndTime = br.ReadNullableDateTime();
            Threshold = br.ReadBoolean() ? br.ReadString() : null;
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((byte)State);
            WriteNullableString(bw, Message);
            WriteException(bw, Exception);
            bw.Write(StartTime);
            bw.WriteNullableDateTime(EndTime);
            WriteNullableString(bw, Threshold);
        }

        /// <summary>A list of process models written with its count, -1 for none.</summary>
        protected static List<T> ReadProcesses<T>(BinaryReader br, Func<BinaryReader, T> read)
        {
            var count = br.ReadInt32();
            if (count < 0)
                return null;
            var list = new List<T>(count);
            for (int i = 0; i < count; i++)
                list.Add(read(br));
            return list;
        }

        protected static void WriteProcesses<T>(BinaryWriter bw, List<T> items) where T : BaseModel
        {
            bw.Write(items?.Count ?? -1);
            if (items != null)
            {
                foreach (var item in items)
                    item.SerializeOut(bw);
            }
        }

        protected static void WriteNullableString(BinaryWriter bw, string value)
        {
            bw.Write(value != null);
            if (value != null)
            {
                bw.Write(value);
            }
        }

        protected static string ReadNullableString(BinaryReader br)
        {
            return br.ReadBoolean() ? br.ReadString() : null;
        }

        /// <summary>
        /// An exception travels as its message: 0 for none, 1 for a failure, 2 for a monitor
        /// threshold (MonitorException).
        /// </summary>
        private static void WriteException(BinaryWriter bw, Exception ex)
        {
            if (ex == null)
            {
                bw.Write((byte)0);
                return;
            }
            bw.Write(ex is MonitorException ? (byte)2 : (byte)1);
            bw.WriteString(ex.Message);
        }

        private static Exception ReadException(BinaryReader br)
        {
            switch (br.ReadByte())
            {
                case 0:
                    return null;
                case 2:
                    return new MonitorException(br.ReadString());
                default:
                    return new Exception(br.ReadString());
            }
        }

        public override string ToString()
        {
            return $"{EffectiveState}: {DisplayMessage}";
        }
    }

    /// <summary>
    /// The result of one item of a monitor, keyed by the item's mask or name (Key) and the file or
    /// folder it resolved to (FileName).
    /// </summary>
    [Serializable]
    public abstract class BaseItemResultModel : BaseResultModel, IKeyedResultModel
    {
        public string Key { get; set; }
        public string FileName { get; set; }
        /// <summary>The message of the item's trigger; each kind of item writes it out itself.</summary>
        public virtual string TriggerMessage { get; set; }
        /// <summary>What the item is, as messages show it; each kind of item writes it out itself.</summary>
        public virtual string Caption { get; set; }

        protected BaseItemResultModel()
        {
        }

        protected BaseItemResultModel(string key, string fileName)
        {
            Key = key;
            FileName = fileName;
        }

        protected BaseItemResultModel(BinaryReader br) : base(br)
        {
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Key = ReadNullableString(br);
            FileName = ReadNullableString(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            WriteNullableString(bw, Key);
            WriteNullableString(bw, FileName);
        }

        public override string ToString()
        {
            return FileName ?? Key;
        }
    }

    /// <summary>
    /// The result for one file or folder found by a directory monitor.
    /// </summary>
    [Serializable]
    public class BaseFileResultModel : BaseItemResultModel
    {
        public BaseFileResultModel()
        {
        }

        public BaseFileResultModel(string key, string fileName) : base(key, fileName)
        {
        }

        public BaseFileResultModel(BinaryReader br) : base(br)
        {
        }

        public BaseFileResultModel(string key) : base(key, null)
        {
        }

        /// <summary>A failed item: Error, with the exception.</summary>
        public BaseFileResultModel(string key, Exception ex) : base(key, null)
        {
            Exception = ex;
            State = ResultState.Error;
        }

        public BaseFileResultModel(string key, ResultState state, string message) : base(key, null)
        {
            State = state;
            Message = message;
        }
    }
}
