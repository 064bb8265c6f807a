/*
 * Writes an ActionData result as comma-separated text. Export passes this exporter to
 * ActionData.Export, and the overload that takes a StreamWriter writes result lines into an
 * already open writer. Only result collections whose items are BaseKeyResultModel produce any
 * lines.
 */
using ServerManagerLibrary;
using System;
using System.IO;
using XPlatformShared;

namespace ServerManagerService
{
    public class Csv : BaseExport
    {
        public Csv(string fileName, ISenderLogger logger) : base(fileName, logger)
        {
        }

        public override void Export(SaveOptions saveOptions, bool isMetaDataEnabled, ActionData ad)
        {
            ad.Export(false, saveOptions, isMetaDataEnabled, this);
        }

        public void Export(ActionData ad, StreamWriter sw)
        {
            // Nothing is written when SRM is null or its ResultModel is not an
            // IResultModelCollection.
            if (ad.SRM != null)
            {
                if (ad.SRM.ResultModel is IResultModelCollection coll)
                {
                    foreach (SResultModel item in coll.ResultItems)
                    {
                        if (item.ResultModel is BaseKeyResultModel brm)
                        {
                            string caption = brm.Caption;
                            // An empty caption falls back to Key, so the row then reads
                            // Key,Message.
                            if (string.IsNullOrEmpty(caption))
                            {
                                caption = brm.Key;
                            }
                            if (!string.IsNullOrEmpty(brm.Message))
                            {
                                sw.WriteLine(
                                    caption.ToCsv() + "," +
                                    brm.Message.ToCsv()
                                );
                            }
                            // The trigger message goes on its own single-field line, after the
                            // caption row.
                            if (!string.IsNullOrEmpty(brm.TriggerMessage))
                            {
                                sw.WriteLine(
                                    brm.TriggerMessage.ToCsv()
                                );
                            }
                        }
                    }
                    // Adds one blank separator line whenever the collection has items, even if
                    // none of them wrote a line.
                    if (coll.ResultItems.Length > 0)
                    {
                        sw.WriteLine();
                    }
                }
            }
        }
    }
}
