using System.IO;
using System.Reflection;

namespace ServerManager.Properties
{
    /// <summary>
    /// The console's own resources: the default dock layout, embedded from MainDockManager.xml, and
    /// the strings the console names here, which are the library's.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The dock layout used when the user has none saved, or a saved one opens no tool window.
        /// </summary>
        public static string MainDockManager => Read("ServerManager.Properties.MainDockManager.xml");

        /// <summary>The evaluation page: the days left (&lt;eval_days /&gt;) and the nodes allowed (&lt;eval_count /&gt;).</summary>
        public static string evaluation_template => Read("ServerManager.Properties.evaluation_template.html");

        /// <summary>The page shown once the evaluation has expired.</summary>
        public static string evaluation_expired_template => Read("ServerManager.Properties.evaluation_expired_template.html");

        private static string Read(string name)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public static string SELECT_FILENAME_FORMAT_NOT_SUPPORTED => ServerManagerLibrary.Resources.SELECT_FILENAME_FORMAT_NOT_SUPPORTED;

        public static string EXTENTION => ServerManagerLibrary.Resources.EXTENTION;

        public static string VALIDATION_ERROR_HOST => ServerManagerLibrary.Resources.VALIDATION_ERROR_HOST;

        public static string MESSAGE => ServerManagerLibrary.Resources.MESSAGE;

        public static string SELECT_NO_ITEMS_SELECTED => ServerManagerLibrary.Resources.SELECT_NO_ITEMS_SELECTED;
    }
}
