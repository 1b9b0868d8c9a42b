/*
 * Applies lease rules over a handoff store. Readers get a pending handoff only while the lease is
 * unexpired, and enforcement clears leftover values once the lease lapses.
 */
namespace SolleTor.Keeper.Windows;

public static class KeeperSetupHandoffRegistryStore
{
    public const string RegistryKeyPath = @"SOFTWARE\SolleTor\SetupHandoff";
    public const string RsConfigReloadEventName = @"Global\SolleTor.Keeper.RS.ConfigReload";
    public static readonly TimeSpan DefaultLeaseDuration = TimeSpan.FromHours(1);

    public static KeeperParentHandoffState? ReadPendingHandoff(
        IKeeperSetupHandoffRegistryStore store,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(store);

        var lease = store.Read();
        // A lease without an expiry counts as inactive, so its handoff is ignored.
        if (lease is null || !lease.IsActiveAt(nowUtc))
        {
            return null;
        }

        var handoff = lease.Handoff;
        return handoff is not null && handoff.IsPending ? handoff : null;
    }

    public static bool ReconcileForEnforcement(
        IKeeperSetupHandoffRegistryStore store,
        DateTimeOffset nowUtc,
        Action? onStaleCleared = null)
    {
        ArgumentNullException.ThrowIfNull(store);

        var lease = store.Read();
        if (lease is null || !lease.HasAnyValues)
        {
            return false;
        }

        if (lease.IsActiveAt(nowUtc))
        {
            return true;
        }

        // Values past their expiry, or values with no expiry, are deleted before the callback
        // runs; e.g. an expiry of 10:00 checked at 10:30 clears the store and returns false.
        store.Clear();
        onStaleCleared?.Invoke();
        return false;
    }
}
