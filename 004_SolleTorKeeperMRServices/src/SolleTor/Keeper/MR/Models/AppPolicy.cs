/*
 * Holds one app policy row read from JSON and derives from it the key that usage is counted under,
 * the daily limit, the schedule check and the executable path decision. A row with a non-blank
 * GroupId is grouped: it counts under a shared "group:" key and uses the group limit, while other
 * rows use their own key and limit. EvaluatePathAccess runs its checks in a fixed order: missing
 * path, blocked prefixes, allowed prefixes, then the Program Files and Windows folders; any path
 * that matches none of these is blocked. Each outcome carries a reason code and a message. Both
 * sides of every path comparison go through NormalizePath and must match on whole path segments.
 */
using System.Text.Json.Serialization;
using System.Linq;

namespace SolleTor.Keeper.MR.Models;

public sealed class AppPolicy
{
    [JsonPropertyName("app")]
    public string App { get; set; } = string.Empty;

    [JsonPropertyName("app_key")]
    public string AppKey { get; set; } = string.Empty;

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("group_daily_limit_minutes")]
    public int? GroupDailyLimitMinutes { get; set; }

    [JsonPropertyName("daily_limit_minutes")]
    public int DailyLimitMinutes { get; set; }

    [JsonPropertyName("blocked_now")]
    public bool BlockedNow { get; set; }

    [JsonPropertyName("temporary_unlock_until")]
    public DateTimeOffset? TemporaryUnlockUntil { get; set; }

    [JsonPropertyName("policy_mode")]
    public string? PolicyMode { get; set; }

    [JsonPropertyName("usage_accounting")]
    public UsageAccountingPolicyOptions? UsageAccounting { get; set; }

    /// <summary>
    /// Child approval rows may carry multiple native matcher shapes for one event row.
    /// Legacy rows without matcher-aware emits remain leaf app/group/path rules only.
    /// </summary>
    [JsonPropertyName("matchers")]
    public List<PolicyAppMatcher>? Matchers { get; set; }

    [JsonPropertyName("match_mode")]
    public string? MatchMode { get; set; }

    /// <summary>Server path-approval class keys with explicit user permission.</summary>
    [JsonPropertyName("allowed_path_classes")]
    public string[]? AllowedPathClasses { get; set; }

    /// <summary>Server path-approval class keys explicitly denied for this row.</summary>
    [JsonPropertyName("blocked_path_classes")]
    public string[]? BlockedPathClasses { get; set; }

    /// <summary>
    /// Appends ".exe" when it is missing: "chrome" becomes "chrome.exe", and "Game.EXE" is kept
    /// because the suffix check ignores case.
    /// </summary>
    public string NormalizedApp => NormalizeAppName(App);

    /// <summary>
    /// Only GroupId decides grouping, and this switches the tracking key, the display name and the
    /// limit used below.
    /// </summary>
    public bool IsGrouped => !string.IsNullOrWhiteSpace(GroupId);

    /// <summary>
    /// A blank AppKey falls back to the normalized App name, so App "notepad" with no key is
    /// tracked as "notepad.exe".
    /// </summary>
    public string EffectiveAppKey => NormalizeTrackingKey(
        string.IsNullOrWhiteSpace(AppKey) ? NormalizedApp : AppKey);

    /// <summary>
    /// Grouped rows share one bucket: GroupId " games " gives "group:games", so every row with that
    /// id counts against the same usage total.
    /// </summary>
    public string EffectiveTrackingKey => IsGrouped
        ? $"group:{NormalizeTrackingKey(GroupId)}"
        : EffectiveAppKey;

    /// <summary>
    /// Tries the group name (grouped rows only), then the trimmed DisplayName, and finally the raw
    /// App value, which is not trimmed.
    /// </summary>
    public string EffectiveDisplayName => IsGrouped && !string.IsNullOrWhiteSpace(GroupDisplayName)
        ? GroupDisplayName.Trim()
        : (!string.IsNullOrWhiteSpace(DisplayName)
            ? DisplayName.Trim()
            : App);

    /// <summary>
    /// A grouped row with no group limit yields 0, and its own DailyLimitMinutes is ignored here.
    /// </summary>
    public int EffectiveDailyLimitMinutes => IsGrouped
        ? (GroupDailyLimitMinutes ?? 0)
        : DailyLimitMinutes;

    /// <summary>
    /// For example, 45 minutes gives 2700 seconds.
    /// </summary>
    public int EffectiveDailyLimitSeconds => EffectiveDailyLimitMinutes * 60;

    /// <summary>
    /// In both branches the row's own minutes must be 0 or a multiple of 5. A grouped row may omit
    /// the group limit, but a group limit of 7 or 0 makes the quota invalid.
    /// </summary>
    public bool HasValidQuota => IsGrouped
        ? !string.IsNullOrWhiteSpace(GroupId)
            && IsValidOptionalDailyLimitMinutes(DailyLimitMinutes)
            && (GroupDailyLimitMinutes is null || IsValidDailyLimitMinutes(GroupDailyLimitMinutes.Value))
        : IsValidOptionalDailyLimitMinutes(DailyLimitMinutes);

    [JsonPropertyName("allowed_local_time_ranges")]
    public LocalTimeRange[] AllowedLocalTimeRanges { get; set; } = [];

    /// <summary>
    /// Is true for an empty range list, because All over no items succeeds.
    /// </summary>
    public bool HasValidScheduleWindows => AllowedLocalTimeRanges.All(range => range.TryGetBounds(out _, out _));

    /// <summary>
    /// An empty list means the app is not limited by time of day.
    /// </summary>
    public bool HasScheduleRestrictions => AllowedLocalTimeRanges.Length > 0;

    /// <summary>
    /// Accepts 5 and 60 but rejects 0, negative values and 7.
    /// </summary>
    public static bool IsValidDailyLimitMinutes(int dailyLimitMinutes) =>
        dailyLimitMinutes > 0 && dailyLimitMinutes % 5 == 0;

    /// <summary>
    /// Differs from IsValidDailyLimitMinutes only in that it accepts 0.
    /// </summary>
    public static bool IsValidOptionalDailyLimitMinutes(int dailyLimitMinutes) =>
        dailyLimitMinutes >= 0 && dailyLimitMinutes % 5 == 0;

    public static string NormalizeAppName(string appName)
    {
        if (string.IsNullOrWhiteSpace(appName))
        {
            return string.Empty;
        }

        return appName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? appName.Trim()
            : $"{appName.Trim()}.exe";
    }

    /// <summary>
    /// Null or whitespace gives an empty string; otherwise the key is only trimmed and keeps its
    /// case.
    /// </summary>
    public static string NormalizeTrackingKey(string trackingKey)
    {
        if (string.IsNullOrWhiteSpace(trackingKey))
        {
            return string.Empty;
        }

        return trackingKey.Trim();
    }

    /// <summary>Alias for existing call sites; prefer <see cref="NormalizeTrackingKey"/>.</summary>
    public static string NormalizeAppKey(string appKey) => NormalizeTrackingKey(appKey);

    /// <summary>
    /// Uses a strict comparison, so the unlock ends exactly at TemporaryUnlockUntil; a null value
    /// means the app is not unlocked.
    /// </summary>
    public bool IsTemporarilyUnlocked(DateTimeOffset evaluationUtc) =>
        TemporaryUnlockUntil.HasValue && TemporaryUnlockUntil.Value > evaluationUtc;

    /// <summary>
    /// Converts the UTC instant to this machine's local zone so that ranges are read as local
    /// wall-clock times; one matching range is enough.
    /// </summary>
    public bool IsWithinAllowedLocalTimeRange(DateTimeOffset evaluationUtc)
    {
        if (!HasScheduleRestrictions)
        {
            return true;
        }

        var localTime = TimeOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(evaluationUtc.UtcDateTime, TimeZoneInfo.Local));

        return AllowedLocalTimeRanges.Any(range => range.Contains(localTime));
    }

    public bool IsPathAllowed(string executablePath)
    {
        return EvaluatePathAccess(executablePath).IsAllowed;
    }

    /// <summary>
    /// The blocklist is checked before the allowlist, so a path covered by both is blocked: with
    /// blocked "C:\Games" and allowed "C:\Games\Ok", the path "C:\Games\Ok\a.exe" is blocked.
    /// </summary>
    public PathPolicyEvaluation EvaluatePathAccess(string executablePath)
    {
        var normalizedPath = NormalizePath(executablePath);
        // NormalizePath returns an empty string for a null or blank path, so such a path is
        // rejected before any prefix list is read.
        if (string.IsNullOrWhiteSpace(normalizedPath))
        {
            return new PathPolicyEvaluation(
                false,
                string.Empty,
                "blocked_missing_executable_path",
                "Executable path could not be resolved.",
                false);
        }

        if (BlockedPathPrefixes.Any(prefix => PathStartsWith(normalizedPath, prefix)))
        {
            return new PathPolicyEvaluation(
                false,
                normalizedPath,
                "blocked_explicit_blocklist",
                "Executable path matched blocked_path_prefixes.",
                true);
        }

        if (AllowedPathPrefixes.Any(prefix => PathStartsWith(normalizedPath, prefix)))
        {
            return new PathPolicyEvaluation(
                true,
                normalizedPath,
                "allowed_explicit_allowlist",
                "Executable path matched allowed_path_prefixes.",
                false);
        }

        // Rebuilt from the environment's special folders on each call.
        var trustedRoots = GetTrustedPathPrefixes();
        if (trustedRoots.Any(prefix => PathStartsWith(normalizedPath, prefix)))
        {
            return new PathPolicyEvaluation(
                true,
                normalizedPath,
                "allowed_trusted_system_path",
                "Executable path matched a trusted system install root.",
                false);
        }

        return new PathPolicyEvaluation(
            false,
            normalizedPath,
            "blocked_untrusted_path",
            "Executable path is outside trusted system install roots and allowed_path_prefixes.",
            true);
    }

    public static string NormalizeExecutablePath(string path)
    {
        return NormalizePath(path);
    }

    /// <summary>
    /// Drops any folder that resolves blank and removes case-insensitive duplicates.
    /// </summary>
    private static IReadOnlyList<string> GetTrustedPathPrefixes()
    {
        var candidateRoots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.Windows)
        };

        return candidateRoots
            .Select(NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Matches on segment boundaries: prefix "C:\Games" matches "C:\Games" and "C:\Games\x.exe",
    /// but not "C:\GamesExtra\x.exe".
    /// </summary>
    private static bool PathStartsWith(string normalizedPath, string configuredPrefix)
    {
        var normalizedPrefix = NormalizePath(configuredPrefix);
        if (string.IsNullOrWhiteSpace(normalizedPrefix))
        {
            return false;
        }

        if (normalizedPath.Equals(normalizedPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!normalizedPath.StartsWith(normalizedPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A prefix that already ends in a separator marks its own boundary, so no further
        // character check is needed.
        if (normalizedPrefix.EndsWith(Path.DirectorySeparatorChar) || normalizedPrefix.EndsWith(Path.AltDirectorySeparatorChar))
        {
            return true;
        }

        if (normalizedPath.Length <= normalizedPrefix.Length)
        {
            return false;
        }

        // The character right after the prefix must be a separator for the match to count.
        var next = normalizedPath[normalizedPrefix.Length];
        return next == Path.DirectorySeparatorChar || next == Path.AltDirectorySeparatorChar;
    }

    /// <summary>
    /// Expands %VAR% references, resolves the result to an absolute path and trims trailing
    /// separators; "%ProgramFiles%\App\" becomes "C:\Program Files\App" when ProgramFiles is that
    /// folder. If GetFullPath throws, the expanded text is used with only the trim applied.
    /// </summary>
    private static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        var expanded = Environment.ExpandEnvironmentVariables(path.Trim());

        try
        {
            return Path.GetFullPath(expanded)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            return expanded.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }

    /// <summary>
    /// Checked after the blocked prefixes; entries are normalized at the moment of comparison, so
    /// environment variables and relative forms are allowed here.
    /// </summary>
    [JsonPropertyName("allowed_path_prefixes")]
    public string[] AllowedPathPrefixes { get; set; } = [];

    [JsonPropertyName("blocked_path_prefixes")]
    public string[] BlockedPathPrefixes { get; set; } = [];

    /// <summary>
    /// A non-blank value makes the row grouped; the value is trimmed when it is used as a key.
    /// </summary>
    [JsonPropertyName("group_id")]
    public string GroupId { get; set; } = string.Empty;

    [JsonPropertyName("group_display_name")]
    public string GroupDisplayName { get; set; } = string.Empty;
}

public sealed class UsageAccountingPolicyOptions
{
    [JsonPropertyName("billable_components")]
    public string[]? BillableComponents { get; set; }

    [JsonPropertyName("idle_pause_after_seconds")]
    public int? IdlePauseAfterSeconds { get; set; }
}
