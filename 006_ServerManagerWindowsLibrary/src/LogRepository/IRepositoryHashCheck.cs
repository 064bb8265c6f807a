using ServerManagerLibrary;

namespace ServerManagerWindowsLibrary.LogRepository
{
    /// <summary>
    /// A log read row by row to check each row against its hash chain (HashCheckEntry.HashStatus).
    /// </summary>
    public interface IRepositoryHashCheck : IRepositoryLog<HashCheckEntry>
    {
    }
}
