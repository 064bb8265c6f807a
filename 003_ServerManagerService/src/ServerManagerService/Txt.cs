using ServerManagerLibrary;
using System.IO;
using System.Linq;
using XPlatformServer;
using XPlatformShared;
using XPlatformWindowsShared.IO;

namespace ServerManagerService
{
    public class Txt : BaseExport
    {
        /// <summary>
        /// Create an instance and initialise with file name and logger
        /// </summary>
        /// <param name="fileName">name of the file to write to</param>
        /// <param name="logger">logger object used to log events with</param>
        public Txt(string fileName, ISenderLogger logger) : base(fileName, logger)
        { }
        /// <summary>
        /// Write the data in a format that can easily be read
        /// </summary>
        /// <param name="ad">resultsmodel to derive the file contents from</param>
        public override void Export(SaveOptions saveOptions, bool isMetaDataEnabled, ActionData ad)
        {
            // Hands this exporter to the action data, which calls back into the StreamWriter
            // overload below.
            ad.Export(false, saveOptions, isMetaDataEnabled, this);
        }

        /// <summary>
        /// Write the data in a format that can easily be read
        /// </summary>
        /// <param name="ad">resultsmodel to derive the file contents from</param>
        public void Export(MonitorActionData ad, StreamWriter sw)
        {
            // Take the simple interface from the results and populate the txt result

            if (ad.SRM != null)
            {
                IResultModelCollection resultmodels = ad.SRM.ResultModel as IResultModelCollection;
                if (resultmodels != null)
                {
                    // Only items whose model is a BaseKeyResultModel produce output; any other
                    // kind is skipped silently.
                    foreach (SResultModel result in resultmodels.ResultItems)
                    {
                        BaseKeyResultModel bk = result.ResultModel as BaseKeyResultModel;
                        if (bk != null)
                        {
                            // Use the caption, or the key if there is no caption
                            string caption = bk.Caption;
                            if (string.IsNullOrEmpty(caption))
                                caption = bk.Key;
                            // A result without a message writes no caption line, but its trigger
                            // message is still written on a line of its own.
                            if (!string.IsNullOrEmpty(bk.Message))
                                sw.WriteLine(caption + ": " + bk.Message);
                            if (!string.IsNullOrEmpty(bk.TriggerMessage))
                                sw.WriteLine(bk.TriggerMessage);
                        }
                    }
                    // A blank line separates one action's block from the next, and is written
                    // whenever there are items, even if none of them produced text.
                    if (resultmodels.ResultItems.Length > 0)
                        sw.WriteLine();
                }
            }
        }
    }
}
