using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Core;

namespace SolleTor.Tests.Core;

public sealed class KeeperDiagnosticAnalyzerTests
{
    private static readonly string[] FamilySafetyFiles =
        ["Wpc.dll", "WpcApi.dll", "WpcDesktopMonSvc.dll", "WpcMon.exe", "WpcRefreshTask.dll", "WpcWebFilter.dll"];

    /// <summary>Both Keeper services running and the Family Safety baseline in place.</summary>
    private static MachineSnapshot Snapshot() => new()
    {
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
            SystemFiles = [.. FamilySafetyFiles.Select(name => new FamilySafetySystemFile { Name = name, Exists = true })]
        }
    };

    [Fact]
    public void HealthySnapshotHasNothingToFix()
    {
        IDiagnosticAnalyzer analyzer = new KeeperDiagnosticAnalyzer();

        var report = analyzer.Analyze(Snapshot());

        Assert.DoesNotContain(report.Findings, finding => finding.Severity >= FindingSeverity.Warning);
        Assert.Equal("SolleTor Keeper baseline looks intact", report.Summary.Headline);
        // Information findings are counted, so the four counts add up to the total.
        Assert.Equal(report.Summary.TotalFindings, report.Summary.InformationalFindings);
    }

    [Fact]
    public void A_system_task_running_a_script_from_an_ordinary_folder_through_the_full_shell_path_is_flagged()
    {
        var snapshot = Snapshot();
        snapshot.Persistence.ScheduledTasks.Add(new ScheduledTaskInfo
        {
            Path = @"\Nightly",
            IsEnabled = true,
            RunAsUser = "SYSTEM",
            CommandLine = @"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe -File C:\Tools\nightly.ps1"
        });

        var report = new KeeperDiagnosticAnalyzer().Analyze(snapshot);

        Assert.Contains(report.Findings, finding => finding.Title == "Suspicious SYSTEM scheduled task" && finding.Severity == FindingSeverity.Warning);
    }
}
