using System.Text.Json;
using SolleTor.Keeper.Windows;

namespace SolleTor.Keeper.SimpleApp.Session;

/// <summary>
/// What the setup session reads from this machine when it starts: the account running it and its
/// rights for the startup route, and the elevated copy's promotion of that account to parent.
/// </summary>
public static class SetupStartup
{
    /// <summary>The saved state, reconciled with the hand-off lease in the registry, routed for the current account.</summary>
    public static KeeperSetupStartupDecision Decide(App app)
    {
        var now = DateTimeOffset.UtcNow;
        var state = app.StateStore.Load();
        KeeperParentHandoffLogic.ReconcileLoadedStateWithRegistry(
            state, KeeperSetupHandoffRegistryStore.ReadPendingHandoff(app.HandoffRegistryStore, now), now);
        var elevated = WebGuardBrowserSetup.IsProcessElevated();
        // Only an elevated copy may write the machine-wide state file.
        if (elevated)
        {
            app.StateStore.Save(state);
        }

        var (sid, userName) = WindowsElevationHelper.GetCurrentUser();
        var isAdministrator = !string.IsNullOrEmpty(sid) && app.AccountService.IsMemberOfAdministrators(sid);
        return KeeperSetupStartupRouter.Decide(state, sid, userName, isAdministrator, elevated);
    }

    /// <summary>
    /// The copy started elevated with --promote-parent: makes the payload's account an administrator
    /// (with the new password when one is given), records it as the parent who resumes setup, and
    /// has setup open at its next sign-in. Exit code 0 on success; otherwise the reason is written
    /// beside the payload (".err") for the asking copy to show.
    /// </summary>
    public static int PromoteParent(string payloadPath)
    {
        try
        {
            var payload = JsonSerializer.Deserialize<PromoteParentPayload>(File.ReadAllText(payloadPath))
                ?? throw new InvalidDataException("The promotion request is empty.");
            var parentAccounts = new WindowsParentAccountService();
            var candidate = parentAccounts.GetAllAccountCandidates()
                .First(account => string.Equals(account.Sid, payload.TargetSid, StringComparison.OrdinalIgnoreCase));
            var parent = parentAccounts.EnsureParentAccountReady(candidate, payload.NewPassword);
            new KeeperAccountMutationJournal().Append(new KeeperAccountMutationRecord
            {
                Kind = KeeperAccountMutationKind.AddedToAdministrators,
                TargetUserName = parent.UserName,
                TargetSid = parent.Sid,
                Details = "Signed-in account made the parent administrator at setup.",
            });
            var store = new KeeperSetupStateStore();
            var state = store.Load();
            state.ParentWindowsSid = state.ConfirmedSelfAdminSid = parent.Sid;
            state.ParentWindowsUserName = parent.UserName;
            store.Save(state);
            new WindowsHandoffTaskScheduler().ScheduleForParent(parent.Sid, Environment.ProcessPath!);
            return 0;
        }
        catch (Exception exception)
        {
            File.WriteAllText(payloadPath + ".err", exception.Message);
            return 1;
        }
    }
}
