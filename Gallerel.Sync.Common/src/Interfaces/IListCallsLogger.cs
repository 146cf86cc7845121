/*
 * Writes a message to the named log file without blocking the caller.
 */
namespace Gallerel.Sync.Common.Interfaces
{
    using System.Threading.Tasks;

    public interface IListCallsLogger
    {
        Task Write(string message, string fileName);
    }
}
