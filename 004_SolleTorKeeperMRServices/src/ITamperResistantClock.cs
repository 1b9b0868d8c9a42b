/*
 * Extends the monitor clock with an async sampling step; forcePersist defaults to false and asks
 * for the sample to be persisted.
 */
using System.Threading;
using System.Threading.Tasks;
using SolleTor.Monitor.Abstractions;

namespace SolleTor.Keeper.MR.Services;

public interface ITamperResistantClock : ISolleTorClock
{
    Task SampleAsync(CancellationToken cancellationToken, bool forcePersist = false);
}
