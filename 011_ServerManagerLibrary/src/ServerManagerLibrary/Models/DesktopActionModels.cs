using System;
using System.IO;
using XPlatformShared;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A desktop action: the message shown by the tray icon, its look, and an optional sound.
    /// Empty Font and colours mean the tray icon's defaults; Level is used only when SetLevel is
    /// true, otherwise the level follows the job state.
    /// </summary>
    [Serializable]
    public class DesktopActionModel : BaseModel
    {
        public string Message { get; set; }
        /// <summary>
        /// A font as System.Drawing writes it, e.g. "Courier New, 14pt".
        /// </summary>
        public string Font { get; set; }
        public string ForegroundColor { get; set; }
        public string BackgroundColor { get; set; }
        public bool SetLevel { get; set; }
        public Level Level { get; set; } = Level.Info;
        public bool IsSoundEnabled { get; set; }
        public string SoundFileName { get; set; }

        public DesktopActionModel() { }
        public DesktopActionModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Message = br.ReadString();
            Font = br.ReadString();
            ForegroundColor = br.ReadString();
            BackgroundColor = br.ReadString();
            SetLevel = br.ReadBoolean();
            Level = (Level)br.ReadByte();
            IsSoundEnabled = br.ReadBoolean();
            SoundFileName = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Message);
            bw.WriteString(Font);
            bw.WriteString(ForegroundColor);
            bw.WriteString(BackgroundColor);
            bw.Write(SetLevel);
            bw.Write((byte)Level);
            bw.Write(IsSoundEnabled);
            bw.WriteString(SoundFileName);
        }
    }

    /// <summary>
    /// The status a desktop action reports: the state of the job, a title (the job's name) and the
    /// message.
    /// </summary>
    [Serializable]
    public class GlobalStatus : BaseModel
    {
        public ResultState State { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }

        public GlobalStatus() { }
        public GlobalStatus(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            State = (ResultState)br.ReadByte();
            Title = br.ReadString();
            Message = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((byte)State);
            bw.WriteString(Title);
            bw.WriteString(Message);
        }
    }
}
