/*
 * Turns a comparison of current local admins with an approved SID set into Demote and Restore
 * actions, and applies none of them. Demotes come first in the list and Restores after. Blank SIDs
 * and the built-in Administrator are never acted on. Demotion runs only while an approved admin is
 * still present.
 */
namespace SolleTor.Keeper.Windows
{
    public sealed record KeeperAdminAllowlistAction(
        KeeperAdminAllowlistActionKind Kind,
        string UserName,
        string Sid);

    public static class KeeperAdminAllowlist
    {
        public static IReadOnlyList<KeeperAdminAllowlistAction> ComputeActions(
            IReadOnlyList<LocalAccountInfo> currentAdmins,
            IReadOnlyList<LocalAccountInfo> allLocalAccounts,
            IReadOnlyCollection<string> approvedAdminSids)
        {
            // Blank entries are dropped and the rest are trimmed, matched case-insensitively and
            // deduplicated. An empty approved set therefore yields no actions at all.
            var approved = new HashSet<string>(
                approvedAdminSids.Where(sid => !string.IsNullOrWhiteSpace(sid)).Select(sid => sid.Trim()),
                StringComparer.OrdinalIgnoreCase);
            var actions = new List<KeeperAdminAllowlistAction>();

            // With admins A (approved) and B, B is demoted. With only B, nothing is demoted, so an
            // approved admin always remains after the demotes.
            if (currentAdmins.Any(admin =>
                !string.IsNullOrWhiteSpace(admin.Sid) &&
                !IsBuiltInAdministrator(admin.Sid) &&
                approved.Contains(admin.Sid)))
            {
                foreach (var admin in currentAdmins)
                {
                    if (!string.IsNullOrWhiteSpace(admin.Sid) &&
                        !IsBuiltInAdministrator(admin.Sid) &&
                        !approved.Contains(admin.Sid))
                    {
                        actions.Add(new KeeperAdminAllowlistAction(
                            KeeperAdminAllowlistActionKind.Demote,
                            admin.UserName,
                            admin.Sid));
                    }
                }
            }

            // Restore skips accounts already in the admin group, so an approved admin is not added
            // twice.
            var currentAdminSids = new HashSet<string>(
                currentAdmins.Select(admin => admin.Sid),
                StringComparer.OrdinalIgnoreCase);

            foreach (var account in allLocalAccounts)
            {
                if (string.IsNullOrWhiteSpace(account.Sid) ||
                    IsBuiltInAdministrator(account.Sid) ||
                    !approved.Contains(account.Sid) ||
                    currentAdminSids.Contains(account.Sid))
                {
                    continue;
                }

                actions.Add(new KeeperAdminAllowlistAction(
                    KeeperAdminAllowlistActionKind.Restore,
                    account.UserName,
                    account.Sid));
            }

            return actions;
        }

        public static bool IsBuiltInAdministrator(string sid)
        {
            // Ordinal match on a SID ending in -500. A null sid would throw, so both callers above
            // test for blank first.
            return sid.EndsWith("-500", StringComparison.Ordinal);
        }
    }
}
