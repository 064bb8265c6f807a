/*
 * Stores application options in a BaseDat file named Options.dat as a single OptionsModel, and
 * applies its language to the running process. Access to the model for updating, serializing and
 * dirty checks is serialized on the inherited synchObject. A change counts as dirty either when
 * Update has run or when the model itself reports changes.
 */
using System;
using System.IO;

using XPlatformShared;

using ServerManagerLibrary;

namespace ServerManagerWindowsLibrary
{
    /// <summary>
    /// Options Dat File class (.dat)
    /// </summary>
    public class OptionsDat : BaseDat
    {
        protected override byte Version
        { get { return VERSION_1; } }

        private const byte VERSION_1 = (byte)1;

        protected override DatFileTypes FileType
        { get { return DatFileTypes.OptionsDat; } }

        public OptionsModel Model { get; set; } = new OptionsModel();

        /// <summary>
        /// The parameterless form is the same as passing isCommon true.
        /// </summary>
        public OptionsDat() : base("Options.dat", true) { }
        public OptionsDat(bool isCommon) : base("Options.dat", isCommon) { }

        public void Update(OptionsModel model)
        {
            lock (synchObject)
            {
                // Copies into the existing model instead of replacing it, so references other code
                // holds to Model stay current.
                Model.Copy(model);
                isDirty = true;
            }
        }

        protected override void SerializeIn(BinaryReader br)
        {
            lock (synchObject)
            {
                base.SerializeIn(br);
                // Unlike Update, loading replaces the Model instance, so references taken earlier
                // point at the old object.
                Model = new OptionsModel(br);
            }
        }

        protected override void SerializeOut(BinaryWriter bw)
        {
            lock (synchObject)
            {
                base.SerializeOut(bw);
                Model.SerializeOut(bw);
            }
        }

        /// <summary>
        /// The own flag set by Update is checked first; otherwise the model's own dirty state
        /// decides.
        /// </summary>
        public override bool IsDirty
        {
            get
            {
                lock (synchObject)
                {
                    if (isDirty)
                    {
                        return true;
                    }

                    return Model.IsDirty;
                }
            }
        }

        /// <summary>
        /// Sets both cultures on the calling thread and as the defaults for threads created
        /// afterwards. An unknown language name makes the CultureInfo constructor throw before
        /// anything is changed.
        /// </summary>
        public void SetCultureInfo()
        {
            System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo(Model.Language);
            System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
            System.Threading.Thread.CurrentThread.CurrentUICulture = cultureInfo;

            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
        }
    }
}
