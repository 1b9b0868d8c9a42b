/*
 * Four outcome tones, each mapped by KeeperVisuals to a brush and a symbol.
 */
namespace SolleTor.Keeper.App.Models;

public enum KeeperStatusTone
{
    Success = 0,
    Warning = 1,
    Error = 2,
    Neutral = 3
}
