/*
 * Whether an elevation request launched, was cancelled, or failed.
 */
namespace SolleTor.Keeper.Windows;

public enum ElevationAttemptOutcome
{
    Launched,
    CancelledByUser,
    BlockedOrFailed
}
