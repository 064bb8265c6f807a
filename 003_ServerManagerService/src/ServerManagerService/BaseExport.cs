/*
 * Base for the export formats. Each subclass keeps the target file name and logger given at
 * construction and implements Export to write an ActionData result to that file.
 */
using ServerManagerLibrary;
using XPlatformServer;
using XPlatformShared;

namespace ServerManagerService
{
    public abstract class BaseExport
    {
        #region fields
        protected string fileName;
        protected ISenderLogger logger;

        #endregion fields

        #region constructors
        public BaseExport(string fileName, ISenderLogger logger)
        {
            this.fileName = fileName;
            this.logger = logger;
        }
        #endregion constructors

        #region methods
        /// <summary>
        /// Subclasses write to fileName using the given save options and metadata flag.
        /// </summary>
        public abstract void Export(SaveOptions saveOptions, bool isMetaDataEnabled, ActionData ad);

        #endregion methods

    }
}
