/*
 * Setup handoff with an optional expiry; answers whether it is active or stale at a moment.
 */
namespace SolleTor.Keeper.Windows;

public sealed record KeeperSetupHandoffLease(
    KeeperParentHandoffState? Handoff,
    DateTimeOffset? ExpiresAtUtc,
    bool HasAnyValues)
{
    public bool IsActiveAt(DateTimeOffset nowUtc)
    {
        return ExpiresAtUtc.HasValue && ExpiresAtUtc.Value > nowUtc;
    }

    public bool IsStaleAt(DateTimeOffset nowUtc)
    {
        // A store holding no values is never stale, so nothing needs clearing.
        if (!HasAnyValues)
        {
            return false;
        }

        return !ExpiresAtUtc.HasValue || ExpiresAtUtc.Value <= nowUtc;
    }
}
