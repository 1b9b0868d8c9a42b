using SolleTor.Keeper.Windows;

namespace SolleTor.Tests.SimpleApp;

/// <summary>The setup wizard's logic outside WinUI: its startup route, its forms' validation and the kids' prefill.</summary>
public sealed class SetupWizardLogicTests
{
    private static KeeperParentHandoffState HandOff() =>
        KeeperParentHandoffLogic.CreatePendingHandoff("S-parent", "Mum", "S-kid", "kid", createdParentAccount: true, setParentPassword: true);

    [Theory]
    [InlineData("S-parent", true, true, true, false, KeeperSetupStartupRoute.ResumeAsParent)]
    [InlineData("S-parent", true, true, false, false, KeeperSetupStartupRoute.NeedElevation)]
    [InlineData("S-kid", true, true, true, false, KeeperSetupStartupRoute.WaitingForParent)]
    [InlineData("S-kid", false, false, false, false, KeeperSetupStartupRoute.NeedAdminSignIn)]
    [InlineData("S-kid", false, true, false, false, KeeperSetupStartupRoute.NeedElevation)]
    [InlineData("S-kid", false, true, true, true, KeeperSetupStartupRoute.Home)]
    [InlineData("S-kid", false, true, true, false, KeeperSetupStartupRoute.Wizard)]
    public void StartupRouteFollowsTheHandOffThenTheAccountsRightsThenFinishedSetup(
        string sid, bool handOffPending, bool isAdministrator, bool isElevated, bool completed, KeeperSetupStartupRoute expected)
    {
        var state = new KeeperSetupState { CompletedAtUtc = completed ? DateTimeOffset.UtcNow : null };
        if (handOffPending)
        {
            state.ParentHandoff = HandOff();
        }

        var decision = KeeperSetupStartupRouter.Decide(state, sid, "someone", isAdministrator, isElevated);

        Assert.Equal(expected, decision.Route);
        Assert.Equal(handOffPending, decision.PendingHandoff is not null);
    }

    [Fact]
    public void AFinishedHandOffNoLongerHoldsTheStartAndTheSavedStepResumes()
    {
        var handOff = HandOff();
        handOff.CompletedAtUtc = DateTimeOffset.UtcNow;
        var state = new KeeperSetupState { ParentHandoff = handOff, WizardStep = "kids" };

        Assert.Equal(KeeperSetupStartupRoute.Wizard, KeeperSetupStartupRouter.Decide(state, "S-kid", "kid", true, true).Route);
        Assert.Equal(2, KeeperSetupWizardSteps.ResolveIndex(state));
        Assert.Equal(0, KeeperSetupWizardSteps.ResolveIndex(new KeeperSetupState { WizardStep = "gone" }));
    }

    [Fact]
    public void AdministratorsLastSignInIsCountedInLocalDays()
    {
        var now = new DateTimeOffset(2025, 3, 10, 0, 30, 0, TimeSpan.FromHours(2));

        Assert.Equal("Never signed in", KeeperSetupStartupRouter.FormatAdminSubtitle(null, now));
        // 22:00 UTC the day before is already this local day.
        Assert.Equal("Last signed in today", KeeperSetupStartupRouter.FormatAdminSubtitle(new DateTimeOffset(2025, 3, 9, 22, 0, 0, TimeSpan.Zero), now));
        Assert.Equal("Last signed in yesterday", KeeperSetupStartupRouter.FormatAdminSubtitle(now.AddDays(-1), now));
        Assert.Equal("Last signed in 9 days ago", KeeperSetupStartupRouter.FormatAdminSubtitle(now.AddDays(-9), now));
    }

    [Fact]
    public void NewParentAccountFormNamesTheFirstFaultAndPassesAValidForm()
    {
        string[] existing = ["Mum"];

        Assert.Null(KeeperParentHandoffLogic.ValidateNewParentAccount(" Dad ", "pw", "pw", existing));
        Assert.Contains("already exists", KeeperParentHandoffLogic.ValidateNewParentAccount("mum", "pw", "pw", existing));
        Assert.Contains("reserved", KeeperParentHandoffLogic.ValidateNewParentAccount("Guest", "pw", "pw", existing));
        Assert.Contains("character", KeeperParentHandoffLogic.ValidateNewParentAccount("Dad/Mum", "pw", "pw", existing));
        Assert.Contains("20 characters", KeeperParentHandoffLogic.ValidateNewParentAccount(new string('a', 21), "pw", "pw", existing));
        Assert.Contains("blank password", KeeperParentHandoffLogic.ValidateNewParentAccount("Dad", " ", " ", existing));
        Assert.Contains("don't match", KeeperParentHandoffLogic.ValidateNewParentAccount("Dad", "pw", "PW", existing));
    }

    [Fact]
    public void ExistingParentAccountNeedsAPasswordOnlyWhenItsOwnIsBlank()
    {
        var blank = new ExistingAccountCandidate("Mum", "S-mum", false, IsMicrosoftOrEntra: false, HasBlankPassword: true);

        Assert.Contains("Pick an account", KeeperParentHandoffLogic.ValidateExistingParentAccount(null, null, null));
        Assert.Contains("disabled", KeeperParentHandoffLogic.ValidateExistingParentAccount(blank with { IsEnabled = false }, "pw", "pw"));
        Assert.Contains("don't match", KeeperParentHandoffLogic.ValidateExistingParentAccount(blank, "pw", "other"));
        Assert.Null(KeeperParentHandoffLogic.ValidateExistingParentAccount(blank with { IsMicrosoftOrEntra = true }, null, null));
    }

    [Fact]
    public void KidsArePrefilledFromTheRosterWithTheHandOffKidFirstAndSavedKidsWin()
    {
        var state = new KeeperSetupState { ParentHandoff = HandOff() };
        LocalAccountInfo[] eligible = [new("kid", "S-kid"), new("ana", "S-ana")];
        KeeperRemoteChildSummary[] roster =
        [
            new() { Id = "c1", DisplayName = "Ana", PrimaryPlatformId = "S-ana", WebMonitoring = " OFF " },
            new() { Id = "c2", DisplayName = "Ben", PrimaryPlatformId = "S-elsewhere" },
            new() { Id = "c3", DisplayName = "Cy" },
        ];

        var intents = KeeperParentHandoffLogic.BuildInitialChildIntents([], roster, eligible, state, maxChildren: 4);

        Assert.Equal([("kid", "S-kid", "", "sites"), ("Ana", "S-ana", "c1", "off")],
            intents.Select(child => (child.Nickname, child.WindowsSid, child.ChildId, child.WebMonitoring)));
        Assert.Equal("S-kid", Assert.Single(KeeperParentHandoffLogic.BuildInitialChildIntents([], roster, eligible, state, maxChildren: 1)).WindowsSid);
        KeeperSetupChildIntent[] saved = [new() { Nickname = "Dee" }];
        Assert.Equal("Dee", Assert.Single(KeeperParentHandoffLogic.BuildInitialChildIntents(saved, roster, eligible, state, 4)).Nickname);
    }
}
