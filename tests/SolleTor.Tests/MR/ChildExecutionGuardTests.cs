using SolleTor.Keeper.MR.Options;
using SolleTor.Keeper.MR.Services;

namespace SolleTor.Tests.MR;

public sealed class ChildExecutionGuardTests
{
    [Fact]
    public void HighRiskExecutableIsBlockedEvenForAWatchedApp()
    {
        var guard = new ChildExecutionGuardPolicy(new MonitoringOptions());

        var decision = guard.Evaluate("powershell", "/c/Windows/System32/powershell.exe", isWatchedApp: true, []);

        Assert.True(decision.IsBlocked);
        Assert.Equal("blocked_high_risk_executable", decision.ReasonCode);
    }

    [Fact]
    public void TrustedInstallRootIsAllowedAndAnythingOutsideIsBlocked()
    {
        var root = Directory.CreateTempSubdirectory("pf").FullName;
        var previous = Environment.GetEnvironmentVariable("ProgramW6432");
        Environment.SetEnvironmentVariable("ProgramW6432", root);
        try
        {
            var guard = new ChildExecutionGuardPolicy(new MonitoringOptions());

            Assert.Equal("allowed_trusted_install_root", guard.Evaluate("game.exe", Path.Combine(root, "Game", "game.exe"), false, []).ReasonCode);
            // A sibling folder sharing the root's name as a prefix is not under it.
            var outside = guard.Evaluate("game.exe", root + "X/game.exe", false, []);
            Assert.True(outside.IsBlocked);
            Assert.Equal("blocked_outside_trusted_roots", outside.ReasonCode);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ProgramW6432", previous);
        }
    }

    [Theory]
    [InlineData("/c/Users/ann/AppData/Local/Microsoft/OneDrive/OneDrive.exe", true, false, "allowed_wellknown_per_user_app")]
    [InlineData("/c/Users/ann/AppData/Local/Microsoft/OneDrive/24.1/FileCoAuth.exe", true, false, "allowed_wellknown_per_user_app")]
    [InlineData("/c/Users/ann/AppData/Local/Microsoft/OneDrive/OneDrive.exe", false, true, "blocked_user_writable_path")]
    [InlineData("/c/Users/ann/AppData/Local/Microsoft/OneDriveEvil/OneDrive.exe", true, true, "blocked_user_writable_path")]
    [InlineData("/c/Users/ann/Downloads/OneDrive.exe", true, true, "blocked_user_writable_path")]
    public void OneDriveIsAllowedOnlyFromItsProfileFolderAndWhenMicrosoftSigned(string path, bool signed, bool blocked, string reason)
    {
        var guard = new ChildExecutionGuardPolicy(new MonitoringOptions(), _ => signed);

        var decision = guard.Evaluate(Path.GetFileName(path), path, false, []);

        Assert.Equal(blocked, decision.IsBlocked);
        Assert.Equal(reason, decision.ReasonCode);
    }

    [Fact]
    public void ConfiguredBlocklistBeatsTheAllowlists()
    {
        var guard = new ChildExecutionGuardPolicy(new MonitoringOptions
        {
            ChildExecutionAllowedPathPrefixes = ["/opt/tools"],
            ChildExecutionBlockedPathPrefixes = ["/opt/tools/hack"]
        });

        Assert.Equal("blocked_child_execution_blocklist", guard.Evaluate("x.exe", "/opt/tools/hack/x.exe", false, ["/opt/tools/hack"]).ReasonCode);
        Assert.Equal("allowed_child_execution_allowlist", guard.Evaluate("x.exe", "/opt/tools/x.exe", false, []).ReasonCode);
        Assert.Equal("allowed_child_execution_allowlist", guard.Evaluate("y.exe", "/srv/app/y.exe", false, ["/srv/app"]).ReasonCode);
    }

    [Theory]
    [InlineData(false, false, "allowed_missing_executable_path")]
    [InlineData(true, true, "blocked_missing_executable_path")]
    public void MissingPathIsDecidedByItsOption(bool blockMissing, bool blocked, string reason)
    {
        var guard = new ChildExecutionGuardPolicy(new MonitoringOptions { BlockChildExecutablesWithMissingPath = blockMissing });

        var decision = guard.Evaluate("game.exe", null, false, []);

        Assert.Equal(blocked, decision.IsBlocked);
        Assert.Equal(reason, decision.ReasonCode);
    }
}
