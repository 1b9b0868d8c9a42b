namespace SolleTor.Keeper.Windows;

/// <summary>Where setup starts for the account that opened it, with what the start pages show of it.</summary>
public sealed record KeeperSetupStartupDecision(
    KeeperSetupStartupRoute Route,
    string CurrentUserSid,
    string CurrentUserName,
    KeeperParentHandoffState? PendingHandoff);

/// <summary>Picks the setup app's first screen from the saved setup state and the account running it.</summary>
public static class KeeperSetupStartupRouter
{
    /// <summary>
    /// A pending hand-off decides first: its parent resumes (once elevated), anyone else waits for
    /// that parent. Otherwise a standard account must sign in as an administrator, an administrator
    /// must run elevated, and finished setup opens the home page.
    /// </summary>
    public static KeeperSetupStartupDecision Decide(
        KeeperSetupState state,
        string currentUserSid,
        string currentUserName,
        bool isAdministrator,
        bool isElevated)
    {
        var handoff = state.ParentHandoff is { IsPending: true } pending ? pending : null;
        var route = handoff is not null
            ? KeeperParentHandoffLogic.IsHandoffActiveForParent(handoff, currentUserSid)
                ? isElevated ? KeeperSetupStartupRoute.ResumeAsParent : KeeperSetupStartupRoute.NeedElevation
                : KeeperSetupStartupRoute.WaitingForParent
            : !isAdministrator ? KeeperSetupStartupRoute.NeedAdminSignIn
            : !isElevated ? KeeperSetupStartupRoute.NeedElevation
            : state.CompletedAtUtc is not null ? KeeperSetupStartupRoute.Home
            : KeeperSetupStartupRoute.Wizard;
        return new KeeperSetupStartupDecision(route, currentUserSid, currentUserName, handoff);
    }

    /// <summary>How long ago an administrator last signed in, counted in local calendar days.</summary>
    public static string FormatAdminSubtitle(DateTimeOffset? lastLogonUtc, DateTimeOffset nowLocal)
    {
        if (lastLogonUtc is not { } last)
        {
            return "Never signed in";
        }

        return (nowLocal.Date - last.ToOffset(nowLocal.Offset).Date).Days switch
        {
            <= 0 => "Last signed in today",
            1 => "Last signed in yesterday",
            var days => $"Last signed in {days} days ago",
        };
    }
}
