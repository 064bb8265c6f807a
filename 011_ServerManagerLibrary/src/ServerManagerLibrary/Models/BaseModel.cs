using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using XPlatformShared.Protocols;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Base of the models: each writes its fields with SerializeOut and reads them back in the
    /// same order with SerializeIn (or its BinaryReader constructor), after the fields of its base
    /// class. IsDirty marks unsaved changes.
    /// </summary>
    [Serializable]
    public abstract class BaseModel : ISerializable, INotifyPropertyChanged
    {
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsDirty { get; set; }

        protected BaseModel()
        {
        }

        protected BaseModel(BinaryReader br)
        {
            SerializeIn(br);
        }

        public virtual void SerializeIn(BinaryReader br)
        {
        }

        public virtual void SerializeOut(BinaryWriter bw)
        {
        }

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Sets the field, marks the model dirty and notifies, when the value changes.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value))
            {
                return false;
            }
            field = value;
            IsDirty = true;
            NotifyPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// A deep copy made by writing the model out and reading it back.
        /// </summary>
        public T Clone<T>() where T : BaseModel
        {
            using (var ms = new MemoryStream(ToBytes()))
            {
                var copy = (T)Activator.CreateInstance(GetType(), true);
                copy.SerializeIn(new BinaryReader(ms));
                return copy;
            }
        }

        /// <summary>The model as written out (SerializeOut).</summary>
        public byte[] ToBytes()
        {
            using (var ms = new MemoryStream())
            {
                var bw = new BinaryWriter(ms);
                SerializeOut(bw);
                bw.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Takes over the values of another model of the same type, by writing it out and reading
        /// it into this one, and marks this one dirty.
        /// </summary>
        public virtual void Copy(BaseModel model)
        {
            using (var ms = new MemoryStream())
            {
                var bw = new BinaryWriter(ms);
                model.SerializeOut(bw);
                bw.Flush();
                ms.Position = 0;
                SerializeIn(new BinaryReader(ms));
            }
            IsDirty = true;
        }
    }
}
