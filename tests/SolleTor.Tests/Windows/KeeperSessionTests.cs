using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Core;
using SolleTor.Keeper.Windows;
using SolleTor.Tests.Configuration;

namespace SolleTor.Tests.Windows;

public sealed class KeeperSessionTests : IDisposable
{
    private static readonly string[] FamilySafetyFiles =
        ["Wpc.dll", "WpcApi.dll", "WpcDesktopMonSvc.dll", "WpcMon.exe", "WpcRefreshTask.dll", "WpcWebFilter.dll"];

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "keeper-session-" + Guid.NewGuid().ToString("N"));

    /// <summary>The host's snapshot provider (the Windows one runs on Windows only): a fixed machine and event history.</summary>
    private sealed class MachineProvider(MachineSnapshot machine) : IMachineSnapshotProvider
    {
        public Task<MachineSnapshot> CaptureAsync(IProgress<MachineSnapshotProgress>? progress, CancellationToken cancellationToken = default)
            => Task.FromResult(machine);

        public Task<SystemLogSnapshot> CaptureSystemLogsAsync(IProgress<MachineSnapshotProgress>? progress, CancellationToken cancellationToken = default)
            => Task.FromResult(new SystemLogSnapshot { Events = [new SystemEventInfo { LogName = "System", EventId = 7036 }] });
    }

    /// <summary>Keeper services running, Family Safety in place, BitLocker on; plus the given accounts and missing files.</summary>
    private static MachineSnapshot Machine(LocalUserAccount[]? users = null, string? missingFile = null) => new()
    {
        Accounts = new AccountSnapshot { LocalUsers = [.. users ?? []] },
        MonitorService = new ServiceSnapshot { IsInstalled = true, StartMode = "Auto", Status = "Running" },
        FamilySafety = new FamilySafetySnapshot
        {
            CompanionService = new ServiceSnapshot { ServiceName = "SolleTor.Keeper.RS", IsInstalled = true, Status = "Running" },
            ParentalControlsRegistryKeyExists = true,
            ScheduledTasks =
            [
                new ScheduledTaskInfo { Path = @"\Microsoft\Windows\Shell\FamilySafetyMonitor", IsEnabled = true },
                new ScheduledTaskInfo { Path = @"\Microsoft\Windows\Shell\FamilySafetyRefreshTask", IsEnabled = true }
            ],
            SystemFiles = [.. FamilySafetyFiles.Select(name => new FamilySafetySystemFile { Name = name, Exists = name != missingFile })]
        },
        BitLockerProtection = new BitLockerProtectionSnapshot { IsStatusAvailable = true, IsProtected = true }
    };

    /// <summary>KeeperSession joined as the Keeper app joins it, its files under a temporary folder.</summary>
    private KeeperSession Session(MachineSnapshot machine) => new(
        new MachineProvider(machine),
        new KeeperDiagnosticAnalyzer(),
        new WindowsRepairExecutor(),
        new FileSystemDiagnosticReportArchive(Path.Combine(_folder, "reports")),
        new FileRepairHistoryStore(Path.Combine(_folder, "state", "keeper-repair-history.json")));

    public void Dispose()
    {
        CompanionConfiguration.OffWindowsStore = null;
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, recursive: true);
        }
    }

    [Fact]
    public async Task RefreshFindsTheEnabledAdministratorWithItsRepairPlanAndMergesTheEventReview()
    {
        var administrator = new LocalUserAccount { UserName = "Admin", Sid = "S-1-5-21-1-2-3-500", IsEnabled = true };
        var session = Session(Machine([administrator]));

        await session.RefreshAsync();

        Assert.Equal(string.Empty, session.LastError);
        var item = Assert.Single(session.RepairPlan, item => item.FindingId == "windows-built-in-administrator-enabled");
        Assert.Equal([KeeperRepairArea.Accounts], item.Areas);
        Assert.Contains(item.Repairs, repair => repair.ActionKey == "disable-local-account" && repair.Target == "Admin");
        Assert.True(session.HasRepairPlanForArea(KeeperRepairArea.Accounts));
        Assert.True(File.Exists(session.LastArchivedReportPath));

        // Filed under the categories the Keeper app's findings page lists.
        Assert.All(session.CurrentReport!.Findings, finding => Assert.Contains(
            finding.Category,
            new[] { FindingCategory.Accounts, FindingCategory.FamilySafety, FindingCategory.Security, FindingCategory.Services }));
        Assert.Equal(FindingCategory.Accounts, item.Category);
        Assert.Equal(
            FindingCategory.FamilySafety,
            Assert.Single(session.CurrentReport.Findings, finding => finding.Id == "family-safety-parental-controls-service-missing").Category);

        // The background event review re-analyzes the same machine with its events, keeping the rest of it.
        for (var wait = 0; session.IsReviewingWindowsEvents && wait < 500; wait++)
        {
            await Task.Delay(10);
        }

        Assert.Single(session.CurrentReport!.Snapshot.SystemLogs.Events);
        Assert.True(session.CurrentReport.Snapshot.BitLockerProtection.IsProtected);
    }

    [Fact]
    public async Task RepairIsRecordedKeptAcrossSessionsAndTheNextReviewMovesFromSfcToDism()
    {
        var machine = Machine(missingFile: "WpcMon.exe");
        var session = Session(machine);
        await session.RefreshAsync();
        var sfc = Assert.Single(session.LocalRepairActions);
        Assert.Equal("sfc-scan", sfc.ActionKey);

        await session.ExecuteRepairAsync(sfc);

        // Off Windows the executor refuses the run; the attempt is still recorded.
        var recorded = Assert.Single(session.RepairHistory);
        Assert.False(recorded.Succeeded);
        Assert.Equal(("sfc-scan", "FamilySafetySystemFiles"), (recorded.ActionKey, recorded.Target));
        Assert.True(session.IsCurrentRunRepair(recorded));
        Assert.Equal("repair-family-safety-windows-components", Assert.Single(session.LocalRepairActions).ActionKey);

        var reopened = Session(machine);
        Assert.False(reopened.IsCurrentRunRepair(Assert.Single(reopened.RepairHistory)));
    }

    [Fact]
    public void SettingTogglesPersistAndTheExecutionGuardFollowsItsSafeguards()
    {
        CompanionConfiguration.OffWindowsStore = new MemoryRegistryStore();
        var session = Session(Machine());

        session.SetServiceAutoStartEnforcementEnabled(true);
        session.SetChildHighRiskExecutableBlockEnabled(false);

        Assert.True(session.Configuration.IsServiceAutoStartEnforcementEnabled);
        Assert.False(session.Configuration.IsChildHighRiskExecutableBlockEnabled);
        // The guard stays on while the browser limit is on, and goes off with the last safeguard.
        Assert.True(session.Configuration.IsChildProcessExecutionGuardEnabled);
        session.SetChildBrowserLimitEnabled(false);
        Assert.False(session.Configuration.IsChildProcessExecutionGuardEnabled);
    }

    [Fact]
    public async Task UnknownRepairIsRefusedByName()
    {
        var result = await new WindowsRepairExecutor().ExecuteAsync(
            new RepairActionDefinition { ActionKey = "format-disk", Target = "C:" });

        Assert.False(result.Succeeded);
        Assert.Contains("'format-disk' is not a repair", result.Message);
    }
}
