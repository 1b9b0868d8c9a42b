namespace SolleTor.Keeper.Windows;

/// <summary>
/// The guard's decision for one child process. Rule is one of <see cref="ChildProcessGuardRules"/>;
/// Reason is for the logs, ChildMessage for the child's notice; BrowserId is set for browsers.
/// </summary>
public sealed record ChildProcessEvaluation(
    bool IsAllowed,
    string Rule,
    string Reason,
    string BrowserId = "",
    string ChildMessage = "");

/// <summary>
/// Decides whether a process started by a watched child account may keep running. The rules are
/// tried in a fixed order and the first that applies decides; the settings are read on every call,
/// so a changed setting takes effect at the next process.
/// </summary>
public sealed class ChildProcessGuardEvaluator
{
    private const string NotAllowedMessage = "This program isn't allowed on your account. Ask a parent if you need it.";

    private static readonly HashSet<string> HighRiskExecutableNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "cmd.exe", "powershell.exe", "powershell_ise.exe", "pwsh.exe", "wt.exe", "windowsterminal.exe",
        "openconsole.exe", "wscript.exe", "cscript.exe", "mshta.exe", "reg.exe", "regedit.exe", "net.exe",
        "net1.exe", "sc.exe", "schtasks.exe", "taskmgr.exe", "taskkill.exe", "wmic.exe", "msiexec.exe",
        "bash.exe", "wsl.exe", "wslhost.exe", "mmc.exe"
    };

    private readonly Func<bool> _isHighRiskExecutableBlockEnabled;
    private readonly Func<bool> _isBrowserLimitEnabled;
    private readonly Func<IReadOnlyList<string>> _getAllowedBrowserIds;
    private readonly Func<bool> _isUnknownPathExecutableBlockEnabled;
    private readonly Func<IReadOnlyList<string>> _getAllowedExecutablePaths;
    private readonly Func<IReadOnlyList<string>> _getBlockedExecutablePaths;

    public ChildProcessGuardEvaluator(
        Func<bool> isHighRiskExecutableBlockEnabled,
        Func<bool> isBrowserLimitEnabled,
        Func<IReadOnlyList<string>> getAllowedBrowserIds,
        Func<bool> isUnknownPathExecutableBlockEnabled,
        Func<IReadOnlyList<string>> getAllowedExecutablePaths,
        Func<IReadOnlyList<string>> getBlockedExecutablePaths)
    {
        _isHighRiskExecutableBlockEnabled = isHighRiskExecutableBlockEnabled;
        _isBrowserLimitEnabled = isBrowserLimitEnabled;
        _getAllowedBrowserIds = getAllowedBrowserIds;
        _isUnknownPathExecutableBlockEnabled = isUnknownPathExecutableBlockEnabled;
        _getAllowedExecutablePaths = getAllowedExecutablePaths;
        _getBlockedExecutablePaths = getBlockedExecutablePaths;
    }

    public ChildProcessEvaluation Evaluate(string processName, string executablePath)
    {
        // The image name comes from the path when there is one, so a renamed process name does not hide it.
        var imageName = Path.GetFileName(string.IsNullOrWhiteSpace(executablePath) ? processName ?? string.Empty : executablePath);

        // Keeper's own programs beside this one are never stopped, whatever else is on.
        if (IsOwnCompanionExecutable(imageName, executablePath))
        {
            return Allow(ChildProcessGuardRules.OwnCompanionExecutable, $"'{imageName}' is part of SolleTor Keeper.");
        }

        if (_isHighRiskExecutableBlockEnabled() && HighRiskExecutableNames.Contains(imageName))
        {
            return new ChildProcessEvaluation(false, ChildProcessGuardRules.HighRiskExecutable,
                $"Blocked high-risk program '{imageName}'.", ChildMessage: NotAllowedMessage);
        }

        if (ChildBrowserLimitPolicy.TryMatchKnownBrowser(processName ?? string.Empty, executablePath ?? string.Empty, out var browser)
            || ChildBrowserLimitPolicy.TryMatchTrustedBrowserIdentity(executablePath ?? string.Empty, out browser))
        {
            var allowedBrowserIds = _getAllowedBrowserIds();
            if (_isBrowserLimitEnabled() && !ChildBrowserLimitPolicy.IsBrowserAllowed(browser.BrowserId, allowedBrowserIds))
            {
                return new ChildProcessEvaluation(false, ChildProcessGuardRules.BrowserLimit,
                    $"Blocked browser {browser.DisplayName}; allowed: {ChildBrowserLimitPolicy.FormatAllowedBrowserNames(allowedBrowserIds)}.",
                    browser.BrowserId,
                    $"{browser.DisplayName} isn't allowed on your account. Use {ChildBrowserLimitPolicy.FormatAllowedBrowserChoice(allowedBrowserIds)} instead.");
            }

            return Allow(ChildProcessGuardRules.BrowserAllowed, $"{browser.DisplayName} is an allowed browser.", browser.BrowserId);
        }

        // The path rules below need a full path; without one the process is left alone.
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return Allow(ChildProcessGuardRules.ExecutablePathUnavailable, $"No image path for '{imageName}'.");
        }

        var normalizedPath = ChildProcessExecutionPolicy.NormalizeExecutablePath(executablePath);
        if (string.IsNullOrWhiteSpace(normalizedPath))
        {
            return Allow(ChildProcessGuardRules.ExecutablePathUnnormalizable, $"The image path '{executablePath}' could not be normalized.");
        }

        // A path the parent blocked is blocked even where an allow rule below would match.
        if (ChildProcessExecutionPolicy.IsExecutablePathBlocked(normalizedPath, _getBlockedExecutablePaths()))
        {
            return new ChildProcessEvaluation(false, ChildProcessGuardRules.BlockedPath,
                $"Blocked '{normalizedPath}': it is on the blocked paths list.", ChildMessage: NotAllowedMessage);
        }

        if (ChildProcessExecutionPolicy.IsWellKnownPerUserApp(normalizedPath))
        {
            return Allow(ChildProcessGuardRules.WellKnownPerUserApp, $"'{normalizedPath}' is a known per-user app.");
        }

        if (ChildProcessExecutionPolicy.IsWellKnownSystemComponent(normalizedPath))
        {
            return Allow(ChildProcessGuardRules.WellKnownSystemComponent, $"'{normalizedPath}' is a known system component.");
        }

        if (!_isUnknownPathExecutableBlockEnabled())
        {
            return Allow(ChildProcessGuardRules.UnknownPathBlockDisabled, "The unknown-path block is off.");
        }

        // Windows\Temp lies under the allowed Windows folder but anyone can write to it.
        if (ChildProcessExecutionPolicy.IsExecutablePathBlocked(normalizedPath, ChildProcessExecutionPolicy.GetDeniedWindowsWritableExecutablePaths()))
        {
            return new ChildProcessEvaluation(false, ChildProcessGuardRules.UserWritableWindowsPath,
                $"Blocked '{normalizedPath}': it runs from a user-writable Windows folder.", ChildMessage: NotAllowedMessage);
        }

        return ChildProcessExecutionPolicy.IsExecutablePathAllowed(normalizedPath, _getAllowedExecutablePaths())
            ? Allow(ChildProcessGuardRules.AllowedPath, $"'{normalizedPath}' is under an allowed path.")
            : new ChildProcessEvaluation(false, ChildProcessGuardRules.OutsideAllowedPaths,
                $"Blocked '{normalizedPath}': it is outside the allowed paths.", ChildMessage: NotAllowedMessage);
    }

    private static ChildProcessEvaluation Allow(string rule, string reason, string browserId = "") =>
        new(true, rule, reason, browserId);

    /// <summary>
    /// Both the "SolleTor.Keeper." name and this program's own folder are needed: a file of that
    /// name elsewhere, or another file in this folder, is judged like any other.
    /// </summary>
    private static bool IsOwnCompanionExecutable(string imageName, string? executablePath)
    {
        if (!imageName.StartsWith("SolleTor.Keeper.", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(executablePath))
        {
            return false;
        }

        var imageDirectory = ChildProcessExecutionPolicy.NormalizeExecutablePath(Path.GetDirectoryName(executablePath));
        var ownDirectory = ChildProcessExecutionPolicy.NormalizeExecutablePath(AppContext.BaseDirectory);
        return imageDirectory.Length > 0 && string.Equals(imageDirectory, ownDirectory, StringComparison.OrdinalIgnoreCase);
    }
}
