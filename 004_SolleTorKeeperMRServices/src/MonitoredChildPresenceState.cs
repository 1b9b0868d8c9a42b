/*
 * Whether a monitored child is present; Unknown is the enum's default value, zero.
 */
namespace SolleTor.Keeper.MR.Services;

public enum MonitoredChildPresenceState
{
    Unknown,
    Active,
    Inactive
}
