using ServerManagerLibrary;

namespace ServerManagerWindowsLibrary.LogRepository
{
    /// <summary>
    /// A log whose rows have the columns of the monitor that writes them (the monitor tables).
    /// </summary>
    public interface IRepositoryDataRow : IRepositoryLog<DataRowEntry>
    {
    }
}
