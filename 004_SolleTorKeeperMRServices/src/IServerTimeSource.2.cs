/*
 * Exposes only the latest server time observation, through a read-only property.
 */
namespace SolleTor.Keeper.MR.Services;

public interface IServerTimeSource
{
    ServerTimeObservation Latest { get; }
}
