using SolleTor.Configuration.Abstractions;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// The trend line's offline day: three flags per managed browser — installed · policy intact with a
/// healthy native host · extension heard from in the last 24 hours. Then <c>xN</c> for the protection
/// blocks caught that day. Every reader is best-effort: a busy hive or an unreadable file flags that
/// one slot (<c>q</c>) rather than failing the breadcrumb.
/// </summary>
public sealed class WebGuardDailyStatus
{
    /// <summary>
    /// App Paths lookup is by executable name under both the native and the WOW6432Node view, so a
    /// browser registered by either a 64-bit or a 32-bit installer counts as installed.
    /// </summary>
    private const string AppPathsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\";
    private const string AppPathsKey32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths\";
    private static readonly TimeSpan Day = TimeSpan.FromHours(24);

    private readonly IRegistryStore _registry;
    private readonly IManagedBrowserPolicySource _policy;
    private readonly IWebGuardNativeHostProbe _nativeHost;
    private readonly WebGuardLivenessStore _liveness;
    private readonly WebGuardBeacons _beacons;
    private readonly Func<DateTimeOffset> _utcNow;

    public WebGuardDailyStatus(
        IRegistryStore registry,
        IManagedBrowserPolicySource policy,
        IWebGuardNativeHostProbe nativeHost,
        WebGuardLivenessStore liveness,
        WebGuardBeacons beacons,
        Func<DateTimeOffset>? utcNow = null)
    {
        _registry = registry;
        _policy = policy;
        _nativeHost = nativeHost;
        _liveness = liveness;
        _beacons = beacons;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The breadcrumb suffix: <c>k-wgs-&lt;browser&gt;&lt;installed&gt;&lt;policy&gt;&lt;beat&gt;...-x&lt;blocks&gt;</c>
    /// where each flag is <c>1</c>, <c>0</c> or <c>q</c> (unreadable) — a registry flake is an unknown,
    /// not a confirmed-missing policy.
    /// </summary>
    public string Code()
    {
        // The 24-hour window is taken once, so every browser's heartbeat flag is judged against
        // the same cut-off.
        DateTimeOffset since = _utcNow() - Day;

        // Read once for all browsers — the policy plan is the same disk/registry read per call.
        IReadOnlyList<ManagedPolicyEntry>? matching;
        try
        {
            // Only entries whose status matches are kept; a present but altered entry counts as
            // absent for every browser.
            matching = _policy.ReadPolicy(_policy.BuildPlan())
                .Entries
                .Where(status => status.Matches)
                .Select(status => status.Entry)
                .ToList();
        }
        catch (Exception)
        {
            matching = null; // the policy flag as a whole is unreadable — every browser is 'q'
        }

        IReadOnlyList<WebGuardLivenessRecord> armed = _liveness.GetArmedPairs();
        string browsers = string.Join("-", ManagedBrowserPolicyPlan.WebGuardBrowsers.Select(browser =>
        {
            char installed = Digit(() => _registry.KeyExists(AppPathsKey + browser.Executable)
                || _registry.KeyExists(AppPathsKey32 + browser.Executable));
            // A null list means the policy read threw, so the flag is 'q' without asking the
            // native host; a readable policy with no WebGuard entries is a confirmed '0'.
            char policyIntact = matching is null
                ? 'q'
                : Digit(() => ManagedBrowserPolicyPlan.HasWebGuardEntries(matching, browser)
                    && _nativeHost.IsHealthy(browser.Browser));
            // A pair reloaded from disk keeps its persisted beat time, so a restart does not clear
            // this flag for a browser heard from earlier in the day.
            char heardFrom = Digit(() => armed.Any(record =>
                record.Browser == browser.Browser
                && record.LastPersistedBeatAtUtc is { } beat
                && beat > since));
            // Example: browser letter e, installed, policy missing, heard from gives "e101";
            // segments are joined with '-'.
            return $"{browser.Letter}{installed}{policyIntact}{heardFrom}";
        }));

        return $"k-wgs-{browsers}-x{_beacons.BlocksInLastDay()}";
    }

    /// <summary>
    /// Turns any exception from one read into 'q' so a single flaky read never fails the whole
    /// code.
    /// </summary>
    private static char Digit(Func<bool> read)
    {
        try
        {
            return read() ? '1' : '0';
        }
        catch (Exception)
        {
            return 'q';
        }
    }
}
