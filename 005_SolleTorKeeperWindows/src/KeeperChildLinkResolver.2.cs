namespace SolleTor.Keeper.Windows;

/// <summary>
/// Resolves the server-side child identifier that backs a device-side
/// child nickname by matching the cached family roster. When no row
/// matches the nickname and a parent session is signed in, the resolver
/// asks the server to create one and adds the new child to the roster.
/// When no parent is signed in, or creation fails, the resolver returns
/// the empty string so the caller stores the nickname locally without a
/// server link.
/// </summary>
public static class KeeperChildLinkResolver
{
    public static async Task<string> ResolveOrCreateChildIdAsync(
        KeeperRemoteClient remoteClient,
        IList<KeeperRemoteChildSummary> roster,
        string nickname)
    {
        // A null nickname becomes null here and takes the same empty-string path as a blank one.
        var trimmed = nickname?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed) || !remoteClient.HasParentSession)
        {
            return string.Empty;
        }

        // Only the first roster row whose name matches, ignoring case, is used. Later duplicates
        // are never looked at.
        var existing = roster.FirstOrDefault(child =>
            string.Equals(child.DisplayName, trimmed, StringComparison.OrdinalIgnoreCase));
        // A matching row with an empty id does not count as a link, so a new child is created for
        // that nickname.
        if (!string.IsNullOrEmpty(existing?.Id))
        {
            return existing!.Id;
        }

        try
        {
            var created = await remoteClient.CreateChildAsync(trimmed);
            // The new child is added to the caller's roster, so a repeat call with the same
            // nickname in this session finds it and does not create it twice.
            roster.Add(created);
            return created.Id;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
}
