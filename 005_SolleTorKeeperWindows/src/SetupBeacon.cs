using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

using Microsoft.Win32;

using SolleTor.Configuration.Abstractions;
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Core.Beacon;
using SolleTor.Keeper.Core.Http;

namespace SolleTor.Keeper.Windows;

/// <summary>
/// Anonymous, opt-out feedback from the setup window.
/// </summary>
public sealed class SetupBeacon
{
    /// <summary>
    /// Event codes travel as URL path segments, so each stays short and lowercase; the server
    /// counts them by exact text, so changing one splits its history.
    /// </summary>
    public const string Launch = "a-l";
    public const string GetCodeWeb = "a-g-web";
    public const string GetCodeApp = "a-g-app";
    public const string Opened = "a-o";
    public const string HomeFix = "a-o-fix";
    public const string HomeLevel = "a-o-level";
    public const string HomeGetApp = "a-o-getapp";
    public const string HomeSetup = "a-o-setup";
    public const string HomeDiagnostics = "a-o-diag";
    public const string HomeAccount = "a-o-account";
    public const string HomeLogOut = "a-o-logout";
    public const string HomeSignIn = "a-o-signin";
    /// <summary>Turn On never fixed this computer, the banner's Turn Off was used.</summary>
    public const string HomeTurnOff = "a-o-off";
    public const string ScreenNeedElev = "need-elev";
    public const string ScreenNeedAdmin = "need-admin";
    public const string ScreenWaitParent = "wait-parent";
    public const string ScreenWhoseAccount = "whose-account";
    public const string ScreenWhosParent = "whos-parent";
    public const string ScreenSignInParent = "sign-in-parent";
    public const string ScreenWelcomeBack = "welcome-back";
    public const string HandoffSignOut = "a-ho-signout";
    public const string HandoffResume = "a-ho-resume";
    public const string HandoffLastAdminGuard = "a-ho-lastadm";
    private readonly KeeperBeacon _beacon;

    public static readonly TimeSpan RequestTimeout = KeeperBeacon.RequestTimeout;

    public SetupBeacon(Uri origin, string version, HttpMessageHandler? transport = null, TimeSpan? timeout = null)
    {
        _beacon = new KeeperBeacon(origin, "app", version, KeeperRemoteClient.UserAgent, transport, timeout);
    }

    /// <summary>This program's remote saying whether the beacon is switched on; <see cref="KeeperBeacon.Off"/> until it answers.</summary>
    public string Run => _beacon.Run;

    /// <summary>A beacon aimed at the configured Movement API's website, stamped with this program's version.</summary>
    public static SetupBeacon ForConfiguredApi() =>
        new(WwwOrigin(KeeperRemoteClient.LoadSettings().ApiBaseUrl),
            SolleTorUserAgent.VersionOf(typeof(SetupBeacon).Assembly));

    /// <summary>The website origin of a Movement API URL.</summary>
    public static Uri? WwwOrigin(string apiBaseUrl) => KeeperBeacon.WwwOrigin(apiBaseUrl);

    /// <summary>The page shown when someone uninstalls Keeper.</summary>
    public static Uri? LeavingSurvey(string apiBaseUrl) =>
        WwwOrigin(apiBaseUrl) is { } origin ? new Uri(origin, "/leaving") : null;

    /// <summary>The opening event: <see cref="Launch"/> while setup still waited, otherwise the return.</summary>
    public static string LaunchEvent(bool setupDone) => setupDone ? Opened : Launch;

    /// <summary>
    /// The events a finished setup sends, beside its other finish counters. Setup names the protection level
    /// the parent kept and who its kids are, so it joins the report as tallies and never as a name.
    /// </summary>
    public static IReadOnlyList<string> Finished(KeeperSetupState state)
    {
        // The child count is bucketed so the report carries a tally, never a list: 5 children send
        // "a-k-3".
        var events = new List<string> { "a-f", "a-k-" + CountBucket(state.Children.Count) };
        if (state.SelectedLevel is { } level)
        {
            // Any level other than Maximum reports as "standard", including levels added later.
            events.Add("a-lv-" + (level == KeeperProtectionLevel.Maximum ? "maximum" : "standard"));
        }

        // Only children whose WebMonitoring is exactly "sites" count, bucketed the same way: 0, 1,
        // 2 or 3+.
        events.Add("a-wm-" + CountBucket(state.Children.Count(child => child.WebMonitoring == "sites")));
        return events;
    }

    /// <summary>0..3+: setup, like the app's counters, names no child.</summary>
    private static int CountBucket(int count) => Math.Min(count, 3);

    /// <summary>
    /// Empty or all-informational findings give "a-hc-0". Two ids that shorten to the same kind, or
    /// two unknown ids that both become "unk", appear once.
    /// </summary>
    public static string HealthCheck(IEnumerable<DiagnosticFinding> findings)
    {
        var kinds = Failing(findings);
        return kinds.Count == 0 ? "a-hc-0" : "a-hc-" + string.Join(".", kinds.Select(ShortFindingId).Distinct(StringComparer.Ordinal));
    }

    /// <summary>Keeper's own finding ids, shortened for the URL. Anything it adds later ships as "unk".</summary>
    internal static readonly IReadOnlyDictionary<string, string> FindingKinds = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["accessibility-binary-missing"] = "a11y_gone",
        ["accessibility-binary-tampered"] = "a11y_mod",
        ["account-control-changed-risk"] = "acct_chg",
        ["admin-group-added"] = "adm_add",
        ["admin-group-removed"] = "adm_rm",
        ["audit-policy-changed"] = "audit",
        ["automation-admin-grant"] = "auto_adm",
        ["child-account-control-changed"] = "kid_acct_chg",
        ["child-admin-system-correlation"] = "kid_adm_sys",
        ["child-admin-tool-process"] = "kid_adm_tool",
        ["child-special-privileges"] = "kid_priv",
        ["family-safety-child-account-disabled"] = "kid_off",
        ["family-safety-child-account-is-admin"] = "kid_adm",
        ["family-safety-child-account-not-found"] = "kid_gone",
        ["family-safety-child-account-not-selected"] = "kid_none",
        ["family-safety-monitor-task-command-unexpected"] = "fs_task_cmd",
        ["family-safety-parental-controls-registry-missing"] = "fs_reg_pc",
        ["family-safety-parental-controls-service-disabled"] = "fs_svc_dis",
        ["family-safety-parental-controls-service-dll-tampered"] = "fs_svc_dll",
        ["family-safety-parental-controls-service-missing"] = "fs_svc_gone",
        ["family-safety-parental-controls-service-not-running"] = "fs_svc_stop",
        ["family-safety-parental-controls-service-start-mode-unexpected"] = "fs_svc_mode",
        ["family-safety-service-registry-incomplete"] = "fs_reg_part",
        ["family-safety-service-registry-missing"] = "fs_reg_gone",
        ["family-safety-system-files-missing"] = "fs_files",
        ["family-safety-task-disabled"] = "fs_task_dis",
        ["family-safety-task-missing"] = "fs_task_gone",
        ["solletor-keeper-services-not-ready"] = "ft_svc",
        ["privilege-escalation-surface"] = "priv_esc",
        ["remote-access-service"] = "remote",
        ["suspicious-startup-entry"] = "sus_start",
        ["suspicious-system-scheduled-task"] = "sus_task",
        ["suspicious-system-service-start"] = "sus_svc",
        ["system-log-cleared"] = "log_clr",
        ["system-log-read-failed"] = "log_read",
        ["system-services-changed"] = "svc_chg",
        ["windows-built-in-administrator-enabled"] = "bia_on",
        ["windows-built-in-administrator-password-needs-attention"] = "bia_pw",
        ["wmi-persistence"] = "wmi",
    };

    /// <summary>The failing finding's id as <see cref="FindingKinds"/> shortens it, descendants included.</summary>
    public static string ShortFindingId(string id) =>
        FindingKinds.Keys.Where(k => id == k || id.StartsWith(k + "-", StringComparison.Ordinal))
            .MaxBy(k => k.Length) is { } kind
            ? FindingKinds[kind]
            : "unk";

    /// <summary>
    /// What a Fix click did, in counts that name no one, path, or finding. <c>{n}~{sev}~nr</c> marks a need Keeper
    /// could not repair itself, <c>~nr</c> meaning no follow-up method at all.
    /// </summary>
    public static IReadOnlyList<string> FixReport(
        IReadOnlyCollection<string> before, IReadOnlyCollection<DiagnosticFinding> after,
        IReadOnlyList<RepairExecutionResult> failures, bool threw, IEnumerable<string> names)
    {
        // The outcome event comes first so it survives ahead of any message text when the URL
        // budget runs short.
        var events = new List<string> { RepairResult("fix", before, after, threw) };
        // Each remaining need is keyed by kind, severity and repairability, so two findings with
        // the same key report once.
        var left = after.Where(finding => finding.Severity >= FindingSeverity.Warning).Select(Unfixed).Distinct(StringComparer.Ordinal).ToList();
        if (left.Count > 0)
        {
            events.Add("a-hu-" + string.Join(".", left));
        }

        // The path/message rule, at the last event the 2 kB launch URL can afford: from here on the only loss is a
        // failure's message, shortened to whatever budget bought. A failure row itself is never the thing dropped.
        events.AddRange(failures.Select(RepairError));
        // Names given by the caller and each failure's target are both scrubbed from every
        // message, so one failure's target cannot leak through another failure's text.
        var scope = names.Concat(failures.Select(failure => failure.Target)).ToList();
        // Room left after the fixed overhead and the events already committed. With 2000 - 160 and
        // three 30-character events costing 42 each, 1714 remain.
        var room = MaxPathLength - FixedAllowance - events.Sum(Cost);
        foreach (var failure in failures)
        {
            // A message is added only whole and only if it fits. A long one is skipped, and a
            // later, shorter one can still fit.
            if (CleanMessage(failure.Message, scope) is { Length: > 0 } clean
                && "a-hm-" + KeeperBeacon.Field(failure.ActionKey) + "-" + clean is { } eventCode
                && Cost(eventCode) <= room)
            {
                events.Add(eventCode);
                room -= Cost(eventCode);
            }
        }

        return events;
    }

    /// <summary>What <see cref="KeeperBeacon.PathFor"/> spends on this event, its escaping and its "/" included.</summary>
    private static int Cost(string eventCode) => Uri.EscapeDataString(eventCode).Length + PerEventAllowance;
    public const int MaxPathLength = 2000;
    private const int PerEventAllowance = 12;
    private const int FixedAllowance = 160;

    /// <summary>
    /// Severity folds to one letter. Anything at or above Warning that is neither Error nor
    /// Critical reads "w".
    /// </summary>
    private static string Unfixed(DiagnosticFinding finding)
    {
        var sev = finding.Severity switch { FindingSeverity.Error => "e", FindingSeverity.Critical => "c", _ => "w" };
        // "~nr" is added only when no suggested repair can run locally; one local repair is enough
        // to drop it.
        var nr = finding.SuggestedRepairs.Any(repair => repair.CanExecuteLocally) ? "" : "~nr";
        return ShortFindingId(finding.Id) + "~" + sev + nr;
    }

    /// <summary>
    /// Why a repair failed, in counts and one code: the OS error, COR_E_*, or HRESULT the failure message already
    /// carries (via <c>ErrorCode</c> or its own text), or the app's own message sorted by what it means. No exception
    /// type name is echoed: that is product code, and Keeper updates faster than the web.
    /// </summary>
    public static string RepairError(RepairExecutionResult failure)
    {
        return "a-he-" + KeeperBeacon.Field(failure.ActionKey) + "-" + ErrorCause(failure.Message, failure.ErrorCode);
    }

    /// <summary>The cause bucket, then the code itself: <c>e1059</c> for a Win32 error, <c>x800710ab</c> for an HRESULT.</summary>
    public static string ErrorCause(string? message, int? errorCode)
    {
        // A code found in the message text wins over ErrorCode. With neither, the message's own
        // wording picks the bucket.
        if ((CodeIn(message) ?? errorCode) is not { } code)
        {
            return CauseOfMessage(message);
        }

        // Codes 0..65535 print as decimal Win32 errors, "e1059". Anything else prints as eight hex
        // digits, so -2147023189 becomes "x800710ab".
        return CauseOf(code) + "-" + (code is >= 0 and <= ushort.MaxValue ? "e" + code : "x" + ((uint)code).ToString("x8"));
    }

    /// <summary>
    /// Why a startup repair failed, for the launch URL that the first beacon lost along the way. The stage says which
    /// launch breaker set explains it; each failure code counts 1059 and 225 the same as in <see cref="RepairError"/>.
    /// </summary>
    public static IReadOnlyList<string> ActivationFailed(string stage, string? message, int? errorCode, IEnumerable<string> names)
    {
        // A blank stage reports as "run", so the event always has a surface segment.
        var surface = string.IsNullOrWhiteSpace(stage) ? "run" : KeeperBeacon.Field(stage);
        var events = new List<string> { "a-af-" + surface + "-" + ErrorCause(message, errorCode) };
        if (CleanMessage(message, names) is { Length: > 0 } clean)
        {
            events.Add("a-am-" + surface + "-" + clean);
        }

        return events;
    }

    /// <summary>
    /// Which managed browser settings Keeper found on this device, as one event of counts: one per known browser, 1
    /// when any of its Web Guard categories or URL rules exist at all. No rule values ever ride along.
    /// </summary>
    public static string WebGuardSetup(IReadOnlyCollection<ManagedPolicyEntry> written)
    {
        string Present(WebGuardBrowserKeys browser) => browser.Letter
            + (ManagedBrowserPolicyPlan.HasWebGuardEntries(written, browser) ? 1 : 0).ToString();
        return "a-wg-" + string.Join("-", ManagedBrowserPolicyPlan.WebGuardBrowsers.Select(Present));
    }

    /// <summary>The numeric code a failure message carries, where it carries one: Win32 "FAILED 123", "System error
    /// 11644", a hex COR_E_* or HRESULT "0x80070716", or a bare "Error: 1606".</summary>
    private static readonly Regex[] CodePatterns =
    {
        new("FAILED\\s+(\\d+)", RegexOptions.IgnoreCase),
        new("System error\\s+(\\d+)", RegexOptions.IgnoreCase),
        new("0x([0-9A-Fa-f]{8})\\b"),
        new("\\bError:?\\s+(\\d+)\\b", RegexOptions.IgnoreCase),
    };

    /// <summary>
    /// Patterns are tried in order and the first match wins. "FAILED 5 (0x80070005)" yields 5, not
    /// the HRESULT.
    /// </summary>
    private static int? CodeIn(string? message)
    {
        foreach (var pattern in CodePatterns)
        {
            var found = pattern.Match(message ?? string.Empty);
            if (found.Success)
            {
                var digits = found.Groups[1].Value;
                // The hex pattern is told apart by instance, not by index, so reordering
                // CodePatterns needs this check moved with it.
                if (pattern == CodePatterns[2])
                {
                    // Parsed as unsigned first because values above 0x7FFFFFFF overflow int.Parse;
                    // the cast then keeps the bit pattern as a negative int.
                    return (int)Convert.ToUInt32(digits, 16);
                }

                // Decimal digits too large for int are skipped, and the next pattern is tried.
                if (int.TryParse(digits, out var code))
                {
                    return code;
                }
            }
        }

        return null;
    }

    /// <summary>The coarse cause of a Win32, COR_E_*, or HRESULT code: the set that sorts real repairs, folded together.</summary>
    public static string CauseOf(int code)
    {
        // An HRESULT wrapping a Win32 error (facility 7, 0x8007xxxx) is bucketed by its low 16
        // bits, so 0x80070005 and 5 both give "deny".
        return (code & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000) ? CauseOf(code & 0xFFFF) : code switch
        {
            2 => "nofile",
            3 => "nopath",
            5 => "deny",
            225 => "virus",
            1053 => "tmo",
            1056 => "running",
            1058 => "svcdis",
            1060 => "nosvc",
            1062 => "notrun",
            1069 => "logon",
            1072 => "deleting",
            1073 => "exists",
            1223 => "uac",
            1260 => "policy",
            1275 => "blocked",
            4551 => "ci",
            unchecked((int)0x800F081F) => "nosource",
            _ => "sys",
        };
    }

    /// <summary>The cause of an app message that carried no number: the states its own logic names, by their text.</summary>
    private static string CauseOfMessage(string? message)
    {
        var text = message ?? string.Empty;
        return text.Contains("Administrator rights are required", StringComparison.OrdinalIgnoreCase) ? "noadm"
            : text.StartsWith("Could not find SolleTor Keeper", StringComparison.OrdinalIgnoreCase) ? "noexe"
            : text.StartsWith("Unsupported repair action", StringComparison.OrdinalIgnoreCase) ? "unsup"
            : "q";
    }

    /// <summary>Paths and other strings a message can carry are scrubbed to the path/message rule's tokens.</summary>
    private static readonly (Regex Pattern, string Token)[] Scrubs =
    {
        (new Regex("\\\\\\\\[^\\s\"'<>|]+"), "<p>"),
        (new Regex("[A-Za-z]:\\\\(?:[^\\\\\\r\\n\"'<>|:*?]*\\\\)*[^\\s\\\\\"'<>|:*?]*"), "<p>"),
        (new Regex("[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\\.[A-Za-z]{2,}"), "<e>"),
        (new Regex("\\b[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\\b"), "<g>"),
        (new Regex("\\bS-1-\\d+(?:-\\d+)+\\b"), "<sid>"),
        (new Regex("\\b\\d{1,3}(?:\\.\\d{1,3}){3}\\b"), "<ip>"),
        (new Regex("(?:[0-9A-Fa-f]{0,4}:){3,7}[0-9A-Fa-f]{0,4}"), "<ip>"),
    };

    private static readonly Regex Whitespace = new("\\s+");
    private const int MaxMessageLength = 100;

    /// <summary>
    /// A failure message as it may leave the device: paths and other strings a message can carry scrubbed to tokens,
    /// the child's and administrator's own names anywhere in it, space collapsed, and 100 characters at most (a
    /// surrogate pair is never cut in two).
    /// </summary>
    public static string CleanMessage(string? message, IEnumerable<string> names)
    {
        var clean = message ?? string.Empty;
        // Scrubs run in order: UNC and drive paths go first, so the email, GUID and address
        // patterns never see a path's contents.
        foreach (var (pattern, token) in Scrubs)
        {
            clean = pattern.Replace(clean, token);
        }

        // Longest first, so a name that contains another (two colliding account names: one of them a prefix of the others) is
        // still healed in one pass.
        foreach (var name in names.Select(name => name?.Trim() ?? string.Empty).Where(name => name.Length >= 2).Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(name => name.Length))
        {
            // Names are escaped so characters such as "." or "+" in an account name match
            // literally.
            clean = Regex.Replace(clean, Regex.Escape(name), "<n>", RegexOptions.IgnoreCase);
        }

        clean = Whitespace.Replace(clean, " ").Trim();
        if (clean.Length > MaxMessageLength)
        {
            // If the 100th character is a high surrogate, the cut moves back one, so the result
            // may be 99 characters.
            var cut = char.IsHighSurrogate(clean[MaxMessageLength - 1]) ? MaxMessageLength - 1 : MaxMessageLength;
            clean = clean[..cut].TrimEnd();
        }

        return clean;
    }

    /// <summary>How a repair button turned out: hard error, nothing left, or some checks were still failing.</summary>
    public static string RepairResult(string button, IReadOnlyCollection<string> before, IEnumerable<DiagnosticFinding> after, bool failed)
    {
        var outcome = failed
            ? "err"
            : Failing(after).Intersect(before, StringComparer.Ordinal).Any() ? "fail" : "ok";
        return "a-hr-" + button + "-" + outcome;
    }

    /// <summary>The ids of the findings Keeper recommends fixing: the device needs protection.</summary>
    public static IReadOnlyList<string> Failing(IEnumerable<DiagnosticFinding> findings) =>
        findings.Where(finding => finding.Severity >= FindingSeverity.Warning).Select(finding => finding.Id).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>A setup step came on screen, the denominator for every place a parent never reached.</summary>
    public static string StepShown(string stepKey) => "a-s-" + stepKey;

    /// <summary>A parent closed setup while still on this step, before finishing or backing out of it.</summary>
    public static string ClosedEarly(string stepKey) => "a-x-" + stepKey;

    /// <summary>
    /// Admin and standard account counts are bucketed to 0..3 like the other tallies.
    /// </summary>
    public static string AccountContext(bool isCurrentUserAdmin, int adminCount, int standardCount, bool isElevated, bool hasActiveHandoff) =>
        $"a-ac-r{(isCurrentUserAdmin ? "a" : "s")}-a{CountBucket(adminCount)}-s{CountBucket(standardCount)}-e{(isElevated ? 1 : 0)}-h{(hasActiveHandoff ? 1 : 0)}";

    public static string ElevationOutcome(ElevationAttemptOutcome outcome) =>
        "a-el-" + outcome switch
        {
            ElevationAttemptOutcome.Launched => "ok",
            ElevationAttemptOutcome.CancelledByUser => "cancel",
            ElevationAttemptOutcome.BlockedOrFailed => "block",
            _ => "err",
        };

    public static string AccountOwnership(bool isSelf, bool isCurrentUserAdmin) =>
        "a-ao-" + (isSelf ? "self" : "kid") + "-" + (isCurrentUserAdmin ? "a" : "s");

    public static string ParentHandoffResult(string mode, bool setPassword, string result) =>
        $"a-hp-{mode}-p{(setPassword ? 1 : 0)}-{result}";

    public static string HandoffStartOver(string result) => "a-ho-startover-" + result;

    /// <summary>What a finished admin sign-in got back, by reason only: success, a rejected credential, the
    /// server's HTTP status, or a transport failure.</summary>
    public static string ClaimResult(Exception? failure) => "a-p-" + failure switch
    {
        null => "ok",
        RemoteApiException { StatusCode: HttpStatusCode.Unauthorized } => "bad",
        RemoteApiException api => "h" + ((int)api.StatusCode),
        HttpRequestException or TaskCanceledException => "net",
        _ => "err",
    };


    /// <summary>How the parent waiting could end: approved, rejected with a reason, gone on the server, or patience run out.</summary>
    public static string WaitResult(PairingWaitOutcome outcome) =>
        "a-w-" + outcome switch
        {
            PairingWaitOutcome.Approved => "ok",
            PairingWaitOutcome.Rejected => "no",
            PairingWaitOutcome.NotFound => "exp",
            _ => "slow",
        };

    /// <summary>
    /// Builds the URL path without sending, for callers that hand it to something else to launch.
    /// </summary>
    public string PathFor(string eventCode, TimeSpan sinceStart) => _beacon.PathFor([eventCode], sinceStart);

    public Task Send(string eventCode) => _beacon.Send(new[] { eventCode });

    public Task SendAtExit(string eventCode) => _beacon.SendAtExit(new[] { eventCode });

    public Task SendAll(params string[] eventCodes) => _beacon.Send(eventCodes);
}
