/*
 * Describes a disposable unit of work that runs asynchronously through ExecuteAsync.
 */
using System;
using System.Threading.Tasks;

namespace ServerManagerAgent
{
    public interface IExecuteAsync : IDisposable
    {
        Task ExecuteAsync();
    }
}
