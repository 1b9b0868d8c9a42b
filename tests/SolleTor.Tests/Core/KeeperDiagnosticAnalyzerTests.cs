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
}
