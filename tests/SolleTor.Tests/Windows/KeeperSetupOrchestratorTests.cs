using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Core;
using SolleTor.Keeper.DeviceIdentity;
using SolleTor.Keeper.Windows;
using SolleTor.Tests.Configuration;

namespace SolleTor.Tests.Windows;

public sealed class KeeperSetupOrchestratorTests(RemoteApiStubFixture stub) : IClassFixture<RemoteApiStubFixture>, IDisposable
{
    private const string KidSid = "S-1-5-21-1-2-3-1001";
    private readonly string _directory = Directory.CreateTempSubdirectory("solletor-setup-").FullName;
    private readonly Accounts _accounts = new();
    private readonly Host _host = new();

    public void Dispose()
    {
        CompanionConfiguration.OffWindowsStore = null;
        Directory.Delete(_directory, recursive: true);
    }

    private KeeperSetupOrchestrator Orchestrator(KeeperSetupStateStore store, bool signedIn = true, KeeperRemoteClient? remote = null)
    {
        var client = remote ?? new KeeperRemoteClient();
        if (signedIn)
        {
            client.UseParentSession(new Uri("http://127.0.0.1:9/"), "parent-session");
        }

        var session = new KeeperSession(_host, new KeeperDiagnosticAnalyzer(), _host, new FileSystemDiagnosticReportArchive(_directory), _host);
        var journal = new KeeperAccountMutationJournal(Path.Combine(_directory, "journal.json"));
        return new KeeperSetupOrchestrator(session, client, _host, _accounts, journal, store, _ => { });
    }

    [Fact]
    public async Task StagesRunInOrderStopAtTheFailingStageAndTheNextRunResumesThere()
    {
        var store = new KeeperSetupStateStore(Path.Combine(_directory, "state.json"));
        store.Save(new KeeperSetupState { Children = [new KeeperSetupChildIntent { Nickname = "Ann", CreateNewWindowsAccount = true }] });
        var progress = new StageRecorder();
        _accounts.Locked = true;

        var first = await Orchestrator(store).RunAsync(KeeperProtectionLevel.Maximum, progress);

        Assert.False(first.Succeeded);
        Assert.Equal(("accounts", "Local accounts are locked."), (first.FailedStage, first.Message));
        Assert.Equal(["preflight", "accounts"], progress.Stages);
        Assert.False(store.Load().IsStageComplete("accounts"));

        // Preflight is done; accounts runs again while the child still has no account. WinRE can't
        // be turned off for Maximum, so configuration fails and nothing after it runs.
        _accounts.Locked = false;
        progress.Stages.Clear();
        var second = await Orchestrator(store).RunAsync(KeeperProtectionLevel.Maximum, progress);

        Assert.Equal("configuration", second.FailedStage);
        Assert.Equal("Windows recovery mode could not be turned off: WinRE is busy.", second.Message);
        Assert.Equal(["accounts", "configuration"], progress.Stages);
        var state = store.Load();
        Assert.Equal(KidSid, state.Children[0].WindowsSid);
        Assert.True(state.IsStageComplete("preflight") && state.IsStageComplete("accounts"));
        Assert.False(state.Stages.ContainsKey("services"));
        Assert.Null(state.CompletedAtUtc);
    }

    [Fact]
    public async Task SetupWithoutParentSignInOrDeviceStopsAtPreflight()
    {
        var store = new KeeperSetupStateStore(Path.Combine(_directory, "state.json"));

        var result = await Orchestrator(store, signedIn: false).RunAsync(KeeperProtectionLevel.Standard);

        Assert.Equal(("preflight", "Sign in to your SolleTor account first."), (result.FailedStage, result.Message));
        Assert.Single(store.Load().Stages);
    }

    [Fact]
    public void HandOffFinaleSignsOutOnlyDemotedAccountsAndClosesTheHandOffEvenWhenASignOutFails()
    {
        var state = new KeeperSetupState
        {
            ParentWindowsSid = "S-parent",
            ApprovedAdminSids = ["S-approved"],
            RemovedAdminSids = ["S-removed", "S-approved", "S-current", "S-kid"],
            ParentHandoff = KeeperParentHandoffLogic.CreatePendingHandoff("S-parent", "Mum", "S-kid", "kid", true, true),
        };
        var handOff = new HandOffHost();

        KeeperSetupOrchestrator.CompleteHandoffAndDemotedSessions(state, "S-current", handOff, handOff, handOff);

        Assert.Equal(["sign-out S-kid", "sign-out S-removed", "remove task", "clear", "reload"], handOff.Calls);
        Assert.False(state.ParentHandoff.IsPending);
    }

    [Fact]
    public async Task PendingChildSyncIsRetriedAndClearedOnceTheBindReachesTheService()
    {
        var email = $"{Guid.NewGuid():N}@example.com";
        await new KeeperRemoteClient().CreateParentAccountAsync(new() { ApiBaseUrl = stub.BaseUrl, Email = email, Password = "pw", DisplayName = "Parent", AcceptTerms = true });
        var enrolled = await new KeeperRemoteClient().LoginAndEnrollAsync(new KeeperRemoteEnrollmentRequest { ApiBaseUrl = stub.BaseUrl, Email = email, Password = "pw", ChildWindowsSids = ["S-1-5-21-1-2-3-1000"] });
        var device = stub.State.FindDevice(enrolled.DeviceId)!;
        CompanionConfiguration.OffWindowsStore = new MemoryRegistryStore().Set(@"SOFTWARE\SolleTor\KeeperRS", "RemoteDeviceId", device.Id);
        var remote = new KeeperRemoteClient(
            new DeviceCredentialStore(),
            () => new DeviceCredentialRecord { DeviceId = device.Id, AccessToken = device.AccessToken, AccessTokenExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(10), RefreshToken = "refresh" },
            () => new KeeperRemoteSettingsSnapshot { ApiBaseUrl = stub.BaseUrl, Enabled = true, DeviceId = device.Id });
        var store = new KeeperSetupStateStore(Path.Combine(_directory, "state.json"));
        store.Save(new KeeperSetupState { PendingChildSync = true, Children = [new KeeperSetupChildIntent { Nickname = "Ann", WindowsSid = KidSid }] });

        Assert.True(await Orchestrator(store, remote: remote).TryCompletePendingChildSyncAsync());

        Assert.Contains(KidSid, device.Bindings.Keys);
        Assert.False(store.Load().PendingChildSync);
    }

    private sealed class StageRecorder : IProgress<KeeperSetupProgress>
    {
        public List<string> Stages { get; } = [];

        public void Report(KeeperSetupProgress value) => Stages.Add(value.Stage);
    }

    private sealed class Accounts : ILocalAccountService
    {
        public bool Locked { get; set; }

        public LocalAccountInfo CreatePasswordlessStandardAccount(string userName)
            => Locked ? throw new InvalidOperationException("Local accounts are locked.") : new LocalAccountInfo(userName, KidSid);

        public IReadOnlyList<LocalAccountInfo> GetAdministratorsMembers() => [];

        public bool IsMemberOfAdministrators(string sid) => true;

        public void AddToAdministrators(string sid) { }

        public void RemoveFromAdministrators(string sid) { }

        public LocalAccountInfo FindBuiltInAdministrator() => null!;
    }

    /// <summary>The Windows host behind the session and the repair steps; only turning WinRE off fails.</summary>
    private sealed class Host : IMachineSnapshotProvider, IRepairExecutor, IRepairHistoryStore
    {
        public Task<RepairExecutionResult> ExecuteAsync(RepairActionDefinition action, IProgress<RepairExecutionProgress>? progress = null, CancellationToken cancellationToken = default)
            => Task.FromResult(action.ActionKey == "disable-windows-recovery-environment"
                ? new RepairExecutionResult { ActionKey = action.ActionKey, Message = "WinRE is busy." }
                : new RepairExecutionResult { ActionKey = action.ActionKey, Succeeded = true, Message = "Done." });

        public Task<RepairExecutionResult> SetLocalAccountPasswordAsync(string userName, string newPassword, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();

        public Task<MachineSnapshot> CaptureAsync(IProgress<MachineSnapshotProgress>? progress, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();

        public Task<SystemLogSnapshot> CaptureSystemLogsAsync(IProgress<MachineSnapshotProgress>? progress, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();

        public IReadOnlyList<RepairExecutionResult> Load() => [];

        public Task SaveAsync(IReadOnlyList<RepairExecutionResult> repairHistory, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    private sealed class HandOffHost : IWindowsSessionManager, IKeeperSetupHandoffTaskScheduler, IKeeperSetupHandoffRegistryStore
    {
        public List<string> Calls { get; } = [];

        public bool SignOutCurrentUser() => throw new NotSupportedException();

        public int SignOutUserSessions(string userSid)
        {
            Calls.Add($"sign-out {userSid}");
            return userSid == "S-kid" ? throw new InvalidOperationException("session busy") : 1;
        }

        public void ScheduleForParent(string parentSid, string executablePath) => throw new NotSupportedException();

        public void Remove() => Calls.Add("remove task");

        public KeeperSetupHandoffLease Read() => throw new NotSupportedException();

        public void WriteHandoff(KeeperParentHandoffState handoff, DateTimeOffset expiresAtUtc) => throw new NotSupportedException();

        public void WriteSetupPause(DateTimeOffset expiresAtUtc) => throw new NotSupportedException();

        public void Clear() => Calls.Add("clear");

        public void SignalRsReload() => Calls.Add("reload");
    }
}
