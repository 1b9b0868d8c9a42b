/*
 * Extends the shared clock abstraction with an asynchronous sampling call whose persistence can be
 * forced.
 */
using SolleTor.Monitor.Abstractions;

namespace SolleTor.Keeper.MR.Services;

public interface ITamperResistantClock : ISolleTorClock
{
    Task SampleAsync(CancellationToken cancellationToken, bool forcePersist = false);
}
