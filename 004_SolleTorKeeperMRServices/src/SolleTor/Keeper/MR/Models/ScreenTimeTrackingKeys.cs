/*
 * Fixed tracking keys for device-level and global screen time, both sharing the "screen:" prefix.
 */
namespace SolleTor.Keeper.MR.Models;

public static class ScreenTimeTrackingKeys
{
    public const string Device = "screen:device";
    public const string Global = "screen:global";
}
