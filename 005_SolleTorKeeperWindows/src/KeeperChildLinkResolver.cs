/*
 * Maps a child nickname to a remote child ID by reusing a roster entry with the same display name,
 * ignoring case, or by creating one on the server. It returns an empty string when neither works.
 */
namespace SolleTor.Keeper.Windows
{
    public static class KeeperChildLinkResolver
    {
        public static async Task<string> ResolveOrCreateChildIdAsync(
            KeeperRemoteClient remoteClient,
            IList<KeeperRemoteChildSummary> roster,
            string? nickname)
        {
            var trimmed = nickname?.Trim();
            if (string.IsNullOrWhiteSpace(trimmed) || !remoteClient.HasParentSession)
            {
                return string.Empty;
            }

            var existing = roster.FirstOrDefault(child =>
                string.Equals(child.DisplayName, trimmed, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(existing?.Id))
            {
                return existing.Id;
            }

            try
            {
                // The new child is added to the caller's roster so a repeat nickname reuses it.
                // Any exception becomes an empty ID.
                var summary = await remoteClient.CreateChildAsync(trimmed);
                roster.Add(summary);
                return summary.Id;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
