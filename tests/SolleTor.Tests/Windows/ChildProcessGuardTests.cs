using System.ComponentModel;
using System.Diagnostics;
using SolleTor.Keeper.Core;
using SolleTor.Keeper.Windows;

namespace SolleTor.Tests.Windows;

public sealed class ChildProcessGuardTests
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "solletor-guard");
    private static readonly string Apps = Path.Combine(Root, "Apps");

    private static ChildProcessGuardEvaluator Evaluator(bool unknownPathBlock = true, params string[] allowedBrowsers) => new(
        isHighRiskExecutableBlockEnabled: () => true,
        isBrowserLimitEnabled: () => true,
        getAllowedBrowserIds: () => allowedBrowsers,
        isUnknownPathExecutableBlockEnabled: () => unknownPathBlock,
        getAllowedExecutablePaths: () => [Apps],
        getBlockedExecutablePaths: () => [Path.Combine(Apps, "Games")]);

    [Fact]
    public void BlockedAndAllowedChildProcessesGetTheirRule()
    {
        var evaluator = Evaluator();

        var shell = evaluator.Evaluate("cmd.exe", Path.Combine(Apps, "cmd.exe"));
        Assert.Equal((false, ChildProcessGuardRules.HighRiskExecutable), (shell.IsAllowed, shell.Rule));
        Assert.NotEmpty(shell.ChildMessage);
        var editor = evaluator.Evaluate("notes.exe", Path.Combine(Apps, "Notes", "notes.exe"));
        Assert.Equal((true, ChildProcessGuardRules.AllowedPath), (editor.IsAllowed, editor.Rule));
    }

    [Fact]
    public void PathAndBrowserRulesDecideInTheirOrder()
    {
        var chrome = Evaluator().Evaluate("chrome.exe", Path.Combine(Root, "Google", "Chrome", "chrome.exe"));
        Assert.Equal((false, ChildProcessGuardRules.BrowserLimit, "chrome"), (chrome.IsAllowed, chrome.Rule, chrome.BrowserId));
        Assert.Contains("Use Microsoft Edge instead", chrome.ChildMessage);
        Assert.Equal(ChildProcessGuardRules.BrowserAllowed, Evaluator(true, "chrome").Evaluate("chrome.exe", "").Rule);

        // The blocked list wins inside an allowed folder; outside the allowed folders only the
        // unknown-path block stops a program.
        Assert.Equal(ChildProcessGuardRules.BlockedPath, Evaluator().Evaluate("game.exe", Path.Combine(Apps, "Games", "game.exe")).Rule);
        Assert.Equal(ChildProcessGuardRules.OutsideAllowedPaths, Evaluator().Evaluate("x.exe", Path.Combine(Root, "Downloads", "x.exe")).Rule);
        Assert.Equal(ChildProcessGuardRules.UnknownPathBlockDisabled, Evaluator(false).Evaluate("x.exe", Path.Combine(Root, "Downloads", "x.exe")).Rule);
        Assert.Equal(ChildProcessGuardRules.ExecutablePathUnavailable, Evaluator().Evaluate("x.exe", "").Rule);
    }

    [Fact]
    public async Task BlockedProcessIsKilledAndLoggedAndASecondKillFindsItGone()
    {
        using var sleeper = Process.Start(OperatingSystem.IsWindows()
            ? new ProcessStartInfo("ping", "-n 60 127.0.0.1") { CreateNoWindow = true, RedirectStandardOutput = true }
            : new ProcessStartInfo("sleep", "60"))!;
        var directory = Directory.CreateTempSubdirectory("solletor-rs-").FullName;
        var log = new JsonlTransactionLog("rs", [directory], createMissingDirectories: true);
        var target = new ChildProcessGuardTarget(sleeper.Id, "Sleep.EXE", "/bin/sleep", "kid", "S-kid");
        var evaluation = new ChildProcessEvaluation(false, ChildProcessGuardRules.OutsideAllowedPaths, "outside");

        var enforcement = await new ChildProcessGuardEnforcer(log).TerminateAndRecordAsync(target, evaluation, "periodic_process_sweep");

        Assert.Equal(ChildProcessTerminationOutcome.Terminated, enforcement.Termination.Outcome);
        Assert.True(sleeper.HasExited);
        var line = File.ReadAllText(enforcement.TransactionLogPath!);
        Assert.Contains("\"outcome\":\"terminated\"", line);
        Assert.Contains("\"process_name\":\"sleep.exe\"", line);
        Assert.Equal(ChildProcessTerminationOutcome.AlreadyExited, (await new ChildProcessTerminator().TerminateAsync(sleeper.Id)).Outcome);
        Directory.Delete(directory, recursive: true);
    }

    [Fact]
    public async Task AFailedKillAndAProcessThatDoesNotExitAreReportedApart()
    {
        var denied = await new ChildProcessTerminator(_ => new Target(killFails: true), TimeSpan.FromSeconds(5)).TerminateAsync(1);
        Assert.Equal((ChildProcessTerminationOutcome.TerminateFailed, false), (denied.Outcome, denied.KillIssued));
        Assert.Equal("Access is denied", denied.Error);
        Assert.Equal("Access is denied", ChildProcessGuardEnforcer.BuildBlockedPayload(
            new ChildProcessGuardTarget(1, "x.exe", "x.exe", "kid", "S-kid"),
            new ChildProcessEvaluation(false, ChildProcessGuardRules.HighRiskExecutable, "r"), "test", denied)["error"]);

        var stuck = await new ChildProcessTerminator(_ => new Target(killFails: false), TimeSpan.FromMilliseconds(50)).TerminateAsync(1);
        Assert.Equal((ChildProcessTerminationOutcome.ExitTimeout, true, "exit_timeout"), (stuck.Outcome, stuck.KillIssued, stuck.OutcomeName));
    }

    /// <summary>A running process that refuses the kill, or takes it and never exits.</summary>
    private sealed class Target(bool killFails) : IGuardTargetProcess
    {
        public bool HasExited => false;

        public void Kill(bool entireProcessTree)
        {
            if (killFails)
            {
                throw new Win32Exception(5, "Access is denied");
            }
        }

        public Task WaitForExitAsync() => new TaskCompletionSource().Task;

        public void Dispose() { }
    }
}
