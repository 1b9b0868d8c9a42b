/*
 * Builds a recovery-environment snapshot from the text of an info listing by pulling the status
 * and location out of its "key: value" lines. It also recognizes error text that signals missing
 * elevation.
 */
namespace SolleTor.Keeper.Core;

public static class ReagentInfoParser
{
    public static Contracts.RecoveryEnvironmentSnapshot ParseInfo(string rawInfo)
    {
        var status = ParseValue(rawInfo, "Windows RE status");
        var location = ParseValue(rawInfo, "Windows RE location");

        // Only "Enabled" or "Disabled", in any case, counts as an available status. A missing
        // status is shown as "Unknown", and this path never sets RequiresElevation.
        return new Contracts.RecoveryEnvironmentSnapshot
        {
            IsStatusAvailable = string.Equals(status, "Enabled", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "Disabled", StringComparison.OrdinalIgnoreCase),
            IsEnabled = string.Equals(status, "Enabled", StringComparison.OrdinalIgnoreCase),
            RequiresElevation = false,
            StatusText = string.IsNullOrWhiteSpace(status) ? "Unknown" : status,
            Location = location,
            RawInfo = rawInfo
        };
    }

    public static bool IsElevationRequiredMessage(string message)
    {
        // Any one of the three phrases, matched case-insensitively, is enough.
        return message.Contains("can only be executed from an elevated command prompt", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Operation failed: 5", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase);
    }

    private static string ParseValue(string rawInfo, string key)
    {
        // rawInfo must be non-null. Only the first colon splits the key from the value, so
        // "Windows RE location: C:\Recovery" yields "C:\Recovery". The first matching key wins,
        // and a key that is absent gives an empty string.
        foreach (var line in rawInfo.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separatorIndex = line.IndexOf(':');
            if (separatorIndex <= 0)
            {
                continue;
            }

            var currentKey = line[..separatorIndex].Trim();
            if (!string.Equals(currentKey, key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return line[(separatorIndex + 1)..].Trim();
        }

        return string.Empty;
    }
}
