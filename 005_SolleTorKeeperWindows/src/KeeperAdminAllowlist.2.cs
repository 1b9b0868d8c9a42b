namespace SolleTor.Keeper.Windows;

/// <summary>
/// One "make it match" step for the admin allow-list. The kind decides
/// which operation the caller performs against the local Administrators
/// group; the data fields carry whatever that operation needs.
/// </summary>
public sealed record KeeperAdminAllowlistAction(
    KeeperAdminAllowlistActionKind Kind,
    string UserName,
    string Sid);

/// <summary>
/// Pure convergence arithmetic for the admin allow-list: it decides what
/// a host must do so that *only* approved people stay in the local
/// Administrators group and every approved person who already exists
/// is back in it. No probing, commands, or remote calls live here; the
/// caller supplies the observed members and accounts and dispatches the
/// resulting actions.
/// </summary>
public static class KeeperAdminAllowlist
{
    /// <summary>
    /// Computes the demote/restore steps that take the host from the
    /// observed state to "exactly the approved administrators".
    /// Demote steps come before restore steps. The approved ids are raw
    /// sids; blank sids are ignored rather than matched against records,
    /// because the empty string never identifies an account.
    /// </summary>
    public static IReadOnlyList<KeeperAdminAllowlistAction> ComputeActions(
        IReadOnlyList<LocalAccountInfo> currentAdmins,
        IReadOnlyList<LocalAccountInfo> allLocalAccounts,
        IReadOnlyCollection<string> approvedAdminSids)
    {
        // Blank entries are dropped and the rest trimmed, so " S-1-5-21-x " matches "S-1-5-21-x".
        // Matching ignores case, like the other sid sets here.
        HashSet<string> approvedSet = new(
            approvedAdminSids
                .Where(sid => !string.IsNullOrWhiteSpace(sid))
                .Select(sid => sid.Trim()),
            StringComparer.OrdinalIgnoreCase);

        // All demote steps are added before any restore step, and callers get them in that order.
        List<KeeperAdminAllowlistAction> actions = [];

        // Demote whoever is currently an administrator but is not on the
        // allow-list any more. The built-in Administrator account (RID 500)
        // is never demoted, whether or not it is on the allow-list.
        foreach (LocalAccountInfo admin in currentAdmins)
        {
            // An admin row with no sid can be neither matched nor demoted, so it is left alone.
            if (string.IsNullOrWhiteSpace(admin.Sid))
            {
                continue;
            }

            // This is checked before the allow-list, so RID 500 stays an admin even when its sid
            // is missing from the approved set.
            if (IsBuiltInAdministrator(admin.Sid))
            {
                continue;
            }

            if (!approvedSet.Contains(admin.Sid))
            {
                actions.Add(new KeeperAdminAllowlistAction(
                    KeeperAdminAllowlistActionKind.Demote,
                    admin.UserName,
                    admin.Sid));
            }
        }

        // Restore approved local accounts that are not administrators but
        // should be. Approved sids that no local account carries produce
        // no action.
        HashSet<string> currentAdminSids = new(
            currentAdmins.Select(admin => admin.Sid),
            StringComparer.OrdinalIgnoreCase);

        foreach (LocalAccountInfo account in allLocalAccounts)
        {
            if (string.IsNullOrWhiteSpace(account.Sid))
            {
                continue;
            }

            // RID 500 is never restored either, so the built-in account never produces any action.
            if (IsBuiltInAdministrator(account.Sid))
            {
                continue;
            }

            // An approved sid that no local account carries is never reached by this loop, so it
            // cannot produce a restore.
            if (approvedSet.Contains(account.Sid)
                && !currentAdminSids.Contains(account.Sid))
            {
                actions.Add(new KeeperAdminAllowlistAction(
                    KeeperAdminAllowlistActionKind.Restore,
                    account.UserName,
                    account.Sid));
            }
        }

        return actions;
    }

    /// <summary>
    /// True when the sid identifies the local built-in Administrator
    /// account, which is always RID 500 of the machine domain: the
    /// same identity across Windows versions and languages.
    /// </summary>
    public static bool IsBuiltInAdministrator(string sid) =>
        sid.EndsWith("-500", StringComparison.Ordinal);
}
