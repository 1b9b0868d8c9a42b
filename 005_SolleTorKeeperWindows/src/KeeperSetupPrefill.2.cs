namespace SolleTor.Keeper.Windows;

public static class KeeperSetupPrefill
{
    /// <summary>
    /// Roster prefill for Direct Setup: a roster sid is pre-pickable only when it is present in
    /// <paramref name="standardAccountNamesBySid"/>, and never more than <paramref name="max"/>
    /// in total. Nothing is matched by name.
    /// </summary>
    public static List<KeeperSetupChildIntent> FromRoster(
        IReadOnlyList<KeeperRemoteChildSummary> roster,
        IReadOnlyDictionary<string, string> standardAccountNamesBySid,
        int max)
    {
        var result = new List<KeeperSetupChildIntent>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Roster order decides which children fill the limit; a max of zero or less yields an
        // empty list.
        foreach (var child in roster)
        {
            if (result.Count >= max)
            {
                break;
            }

            var sid = child.PrimaryPlatformId;
            // A sid is taken only when it is a known standard account, and repeats are dropped
            // case-insensitively so one account is never offered twice.
            if (string.IsNullOrWhiteSpace(sid)
                || !standardAccountNamesBySid.TryGetValue(sid, out var windowsUserName)
                || !seen.Add(sid))
            {
                continue;
            }

            result.Add(new KeeperSetupChildIntent
            {
                Nickname = child.DisplayName,
                WindowsUserName = windowsUserName,
                WindowsSid = sid,
                CreateNewWindowsAccount = false,
                ChildId = child.Id,
            });
        }

        return result;
    }
}
