/*
 * Gives a text log consolidation its own item result type. Every constructor passes its arguments
 * unchanged to the text log monitor item it derives from, so its fields, serialization and rows
 * are the same.
 */
using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// What one read of a text log file collected into the repository did.
    /// </summary>
    [Serializable]
    public class TextLogConsolidationItemResultModel : TextLogMonitorItemResultModel
    {
        public TextLogConsolidationItemResultModel() { }
        public TextLogConsolidationItemResultModel(string mask) : base(mask) { }
        public TextLogConsolidationItemResultModel(string mask, string fileName) : base(mask, fileName) { }
        public TextLogConsolidationItemResultModel(BinaryReader br) : base(br) { }
        public TextLogConsolidationItemResultModel(string mask, string fileName, ResultState state, string message) : base(mask, fileName, state, message) { }
        public TextLogConsolidationItemResultModel(string mask, ResultState state, string message) : base(mask, state, message) { }
        /// <summary>
        /// For a mask whose read failed; the base stores the exception and takes its message.
        /// </summary>
        public TextLogConsolidationItemResultModel(string mask, Exception ex) : base(mask, ex) { }
    }
}
