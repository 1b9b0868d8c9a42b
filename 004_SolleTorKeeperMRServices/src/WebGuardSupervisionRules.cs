namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// A pure decision table for whether a supervised browser launch is still owed a <c>beat</c>.
///
/// The enforcer does the Win32 work; keeping these rules process-free is what lets every branch be
/// unit-tested without a live desktop.
/// </summary>
public static class WebGuardSupervisionRules
{
    /// <summary>
    /// The set of browser executables Web Guard supervises, by executable name.
    /// Firefox is not supervised.
    /// </summary>
    public static IReadOnlyDictionary<string, string> SupervisedBrowserByProcessName { get; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["msedge.exe"] = "edge",
            ["chrome.exe"] = "chrome",
            ["brave.exe"] = "brave"
        };

    public static bool TryGetSupervisedBrowser(string? processName, out string browser)
    {
        // Lookup ignores case, so "Chrome.exe" and "chrome.exe" both map to "chrome".
        if (!string.IsNullOrWhiteSpace(processName)
            && SupervisedBrowserByProcessName.TryGetValue(processName, out var matched))
        {
            browser = matched;
            return true;
        }

        browser = string.Empty;
        return false;
    }

    /// <summary>
    /// Decide the fate of a browser launch that has no beat.
    /// </summary>
    /// <param name="status">Whether the (user, browser) pair is armed and whether it has beaten recently.</param>
    /// <param name="processCreationTimes">Creation times of the browser-family processes observed under the enforcement session.</param>
    /// <param name="observedUtc">When the enforcer is looking.</param>
    /// <param name="graceWindow">How long a freshly launched browser is owed.</param>
    /// <param name="nativeHostHealthy">
    /// Whether the native-messaging host the extension talks through is actually installed. When it
    /// is not, the extension cannot beat regardless. Defaults to healthy.
    /// </param>
    public static WebGuardSupervisionOutcome Evaluate(
        WebGuardLivenessStatus status,
        IReadOnlyCollection<DateTimeOffset?> processCreationTimes,
        DateTimeOffset observedUtc,
        TimeSpan graceWindow,
        bool nativeHostHealthy = true)
    {
        // Only the Silent status falls through this switch; every other status has a fixed
        // outcome.
        switch (status)
        {
            case WebGuardLivenessStatus.NeverArmed:
                return WebGuardSupervisionOutcome.NeverArmed;
            case WebGuardLivenessStatus.AwaitingFirstBeat:
                return WebGuardSupervisionOutcome.AwaitingFirstBeat;
            case WebGuardLivenessStatus.Live:
                return WebGuardSupervisionOutcome.Live;
        }

        // The armed-but-silent path. With no observed process, or with every process still inside
        // the grace window, the launch is still owed its first beat.
        if (processCreationTimes.Count == 0)
        {
            return WebGuardSupervisionOutcome.JustLaunched;
        }

        // A process with no known creation time counts as past grace, so one such process ends the
        // JustLaunched excuse.
        var withinGrace = processCreationTimes.All(created =>
            created is { } creationTime && observedUtc - creationTime <= graceWindow);
        if (withinGrace)
        {
            return WebGuardSupervisionOutcome.JustLaunched;
        }

        // From here the pair is armed and at least one process is past its grace. A missing native
        // host accounts for the silence without saying anything about whether the extension is
        // installed, so it is reported as its own cause.
        if (!nativeHostHealthy)
        {
            return WebGuardSupervisionOutcome.HostUnavailable;
        }

        return WebGuardSupervisionOutcome.Unsupervised;
    }

    public static bool ShouldBlock(WebGuardSupervisionOutcome outcome)
    {
        // Only Unsupervised blocks; HostUnavailable, JustLaunched and the pre-armed states never
        // do.
        return outcome == WebGuardSupervisionOutcome.Unsupervised;
    }

    /// <summary>
    /// Whether a sweep has been listening past the grace window. Until it has, there are no
    /// verdicts worth delivering: a browser launched just before the sweep would otherwise be
    /// blocked for a missing beat it never had the chance to make.
    /// </summary>
    public static bool HasBeenListeningLongEnough(DateTimeOffset firstSweepAtUtc, DateTimeOffset observedUtc, TimeSpan graceWindow)
    {
        // The comparison is strict: with a 60 s window, exactly 60 s of listening is still too
        // early and 61 s is enough.
        return observedUtc - firstSweepAtUtc > graceWindow;
    }
}
