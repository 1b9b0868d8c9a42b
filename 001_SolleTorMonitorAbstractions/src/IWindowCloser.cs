/*
 * Asks to close the windows of one process, chosen by id, and returns an integer.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SolleTor.Monitor.Abstractions;

public interface IWindowCloser
{
    Task<int> CloseWindowsForProcessAsync(
        int processId,
        CancellationToken cancellationToken);
}
