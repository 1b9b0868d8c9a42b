using SolleTor.Keeper.Windows;

namespace SolleTor.Tests.Windows;

public sealed class KeeperParentHandoffTests
{
    private static KeeperParentHandoffState HandOff(DateTimeOffset createdAtUtc)
    {
        var handOff = KeeperParentHandoffLogic.CreatePendingHandoff(" S-parent ", "Mum", "S-kid", "kid", createdParentAccount: true, setParentPassword: true);
        handOff.CreatedAtUtc = createdAtUtc;
        return handOff;
    }

    [Fact]
    public void LoadedStateFollowsTheRegistryHandOffAndDropsAStaleMirroredOne()
    {
        var now = DateTimeOffset.UtcNow;
        var fromRegistry = new KeeperSetupState();
        KeeperParentHandoffLogic.ReconcileLoadedStateWithRegistry(fromRegistry, HandOff(now), now);
        Assert.Equal(("S-parent", "Mum"), (fromRegistry.ParentWindowsSid, fromRegistry.ParentWindowsUserName));

        var stale = new KeeperSetupState { ParentHandoff = HandOff(now.AddHours(-2)), ParentWindowsSid = "S-parent", ApprovedAdminSids = ["S-parent"], WizardStep = "admins" };
        KeeperParentHandoffLogic.ReconcileLoadedStateWithRegistry(stale, activeRegistryHandoff: null, now);
        Assert.Equal((null, "", "welcome"), (stale.ParentHandoff, stale.ParentWindowsSid, stale.WizardStep));
        Assert.Empty(stale.ApprovedAdminSids);

        var young = new KeeperSetupState { ParentHandoff = HandOff(now.AddMinutes(-5)) };
        KeeperParentHandoffLogic.ReconcileLoadedStateWithRegistry(young, activeRegistryHandoff: null, now);
        Assert.NotNull(young.ParentHandoff);
    }

    [Fact]
    public void TheKidOfALiveHandOffStartsUnapprovedUnlessASavedListSaysOtherwise()
    {
        LocalAccountInfo[] admins = [new("Mum", "S-parent"), new("kid", "S-kid"), new("Gran", "S-gran")];
        var handOff = HandOff(DateTimeOffset.UtcNow);

        Assert.True(KeeperParentHandoffLogic.ResolveInitialApprovedAdminSids(admins, "S-parent", [], handOff).SetEquals(["S-parent", "S-gran"]));
        Assert.True(KeeperParentHandoffLogic.ResolveInitialApprovedAdminSids(admins, "S-parent", ["S-kid"], handOff).SetEquals(["S-parent", "S-kid"]));
        // The hand-off names another parent, so for this one every administrator starts approved.
        Assert.True(KeeperParentHandoffLogic.ResolveInitialApprovedAdminSids(admins, "S-other", [], handOff).SetEquals(["S-parent", "S-kid", "S-gran", "S-other"]));
    }
}
