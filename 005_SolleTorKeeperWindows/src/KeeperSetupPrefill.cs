namespace SolleTor.Keeper.Windows;

/// <summary>
/// Pure mapping from a feed-fetched family roster to first-setup child prefills (the prefill
/// stage). Testable without the roster fetch.
/// </summary>
public static class KeeperSetupPrefill
{
    /// <summary>
    /// Returns one prefill per roster child whose platform id matches a standard account SID,
    /// to pre-check in the child-account picker. Children with no matching account are
    /// left unchecked.
    /// </summary>
    public static List<KeeperSetupChildIntent> FromRoster(
        IReadOnlyList<KeeperRemoteChildSummary> roster,
        IReadOnlyDictionary<string, string> standardAccountNamesBySid,
        int max)
    {
        var result = new List<KeeperSetupChildIntent>();
        var seenSids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var child in roster)
        {
            // The limit is checked before each child, so at most max prefills are returned. A max
            // of zero or less returns an empty list.
            if (result.Count >= max)
            {
                break;
            }

            var platformId = child.PrimaryPlatformId;
            if (string.IsNullOrWhiteSpace(platformId))
            {
                continue;
            }

            // A child is added only when its platform id is a known standard account SID. A SID
            // shared by two roster children keeps the first one.
            if (standardAccountNamesBySid.TryGetValue(platformId, out var accountName) && seenSids.Add(platformId))
            {
                result.Add(new KeeperSetupChildIntent
                {
                    Nickname = child.DisplayName,
                    WindowsUserName = accountName,
                    WindowsSid = platformId,
                    CreateNewWindowsAccount = false,
                    ChildId = child.Id,
                    WebMonitoring = KeeperWebMonitoring.Normalize(child.WebMonitoring),
                });
            }
        }

        return result;
    }
}
