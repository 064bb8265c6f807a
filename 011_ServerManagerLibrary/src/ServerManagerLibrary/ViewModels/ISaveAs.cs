using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A document the service can write to a file (File, Save As): the service makes the file and
    /// sends it back as a SaveAsModel through the save-as event.
    /// </summary>
    public interface ISaveAs
    {
        string SaveAsTitle { get; }

        string SaveAsFileName { get; }

        /// <summary>The file dialog's filter, e.g. "CSV (*.csv)|*.csv".</summary>
        string SaveAsFilter { get; }

        /// <summary>Asks the service for the file under the name; returns the id of its task.</summary>
        Task<int> SaveAs(string name);
    }
}
