using System.ComponentModel;

namespace ServerManagerLibrary
{
    /// <summary>A grid row whose details part can be shown or hidden (FlatDetailsDataGrid follows DisplayRowDetails as it changes).</summary>
    public interface IDataGridRowDetails
    {
        bool DisplayRowDetails { get; }

        event PropertyChangedEventHandler DisplayRowDetailsChanged;
    }
}
