using SolleTor.Monitor.Contracts;

namespace SolleTor.Keeper.EM.Core;

/// <summary>Policy for which rows fill the card's APPS section.</summary>
public static class AppsCardRows {
    /// <summary>
    /// A blocked row is shown only when it has recorded usage; any other row
    /// when it has a limit or usage, or is active or temporarily unlocked.
    /// </summary>
    public static bool ShouldShow(CompanionQuotaStatus status) {
        // Prefix match, so any state beginning with "blocked" in any case is treated as blocked
        // and hidden until it has usage.
        if (status.State.StartsWith("blocked", StringComparison.OrdinalIgnoreCase)) {
            return status.UsedSeconds > 0;
        }

        // A row with no limit, no usage and an inactive state is left out, keeping the list to
        // relevant apps.
        return status.DailyLimitSeconds > 0
               || status.UsedSeconds > 0
               || status.State.Equals("active", StringComparison.OrdinalIgnoreCase)
               || status.State.Equals("temporary_unlock", StringComparison.OrdinalIgnoreCase);
    }
}
