/*
 * Exposes the latest server time observation, which is null when none is available.
 */
namespace SolleTor.Keeper.MR.Services;

public interface IServerTimeSource
{
    ServerTimeObservation? Latest { get; }
}
