/*
 * Holds the JSON shapes of a cached device policy document: child bindings, policy groups, default
 * and per-child app policies, daily overrides, and screen-time rules. ScreenTimePolicy turns
 * per-device weekday rules, or flat minute limits, into ScreenTimeLimit values keyed by the
 * constants in ScreenTimeTrackingKeys. A device's rules count only if they cover the whole week
 * and every interval parses through LocalTimeRange. Tracking keys in UsageRecord and
 * CompiledTimeLimitPolicyEntry pass through AppPolicy.NormalizeTrackingKey before they are stored
 * or compared.
 */
using System.Text.Json.Serialization;

namespace SolleTor.Keeper.MR.Models;

public sealed class PolicyChildBindingEntry
{
    [JsonPropertyName("child_id")]
    public string ChildId { get; set; } = string.Empty;

    [JsonPropertyName("user_sid")]
    public string UserSid { get; set; } = string.Empty;

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = string.Empty;
}

public sealed class PolicyGroupSummaryEntry
{
    [JsonPropertyName("group_id")]
    public string GroupId { get; set; } = string.Empty;

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("daily_limit_minutes")]
    public int DailyLimitMinutes { get; set; }
}

public sealed class ChildPolicyEntry
{
    [JsonPropertyName("user_sid")]
    public string UserSid { get; set; } = string.Empty;

    [JsonPropertyName("screen_time")]
    public ScreenTimePolicy ScreenTime { get; set; } = new();

    [JsonPropertyName("policies")]
    public List<AppPolicy> Policies { get; set; } = new();

    [JsonPropertyName("compiled_time_limit_policies")]
    public List<CompiledTimeLimitPolicyEntry> CompiledTimeLimitPolicies { get; set; } = new();

    [JsonPropertyName("daily_overrides")]
    public List<DailyOverrideEntry> DailyOverrides { get; set; } = new();

    /// <summary>
    /// These optional collections have no initializer, so a key missing from the JSON leaves them
    /// null, which readers can tell apart from an empty list.
    /// </summary>
    [JsonPropertyName("path_class_policies")]
    public List<PathClassPolicyEntry>? PathClassPolicies { get; set; }

    /// <summary>
    /// Null when the document gives no default for unknown apps.
    /// </summary>
    [JsonPropertyName("default_unknown_app_policy")]
    public UnknownAppPolicyEntry? DefaultUnknownAppPolicy { get; set; }

    [JsonPropertyName("default_unknown_web_policy")]
    public UnknownAppPolicyEntry? DefaultUnknownWebPolicy { get; set; }

    [JsonPropertyName("class_default_policies")]
    public List<ClassDefaultPolicyEntry>? ClassDefaultPolicies { get; set; }

    [JsonPropertyName("web_domain_categories")]
    public List<WebDomainCategoryEntry>? WebDomainCategories { get; set; }
}

public sealed class WebDomainCategoryEntry
{
    [JsonPropertyName("domain")]
    public string Domain { get; set; } = string.Empty;

    [JsonPropertyName("category")]
    public string Category { get; set; } = string.Empty;
}

public sealed class PolicyAppMatcher
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("value")]
    public string Value { get; set; } = string.Empty;
}

public sealed class PathClassPolicyEntry
{
    [JsonPropertyName("path_class")]
    public string PathClass { get; set; } = string.Empty;

    [JsonPropertyName("default_action")]
    public string DefaultAction { get; set; } = string.Empty;

    [JsonPropertyName("notify_parent")]
    public bool? NotifyParent { get; set; }

    [JsonPropertyName("requires_approval")]
    public bool? RequiresApproval { get; set; }
}

public sealed class UnknownAppPolicyEntry
{
    [JsonPropertyName("default_action")]
    public string DefaultAction { get; set; } = string.Empty;

    [JsonPropertyName("notify_parent")]
    public bool? NotifyParent { get; set; }

    [JsonPropertyName("requires_approval")]
    public bool? RequiresApproval { get; set; }
}

public sealed class ClassDefaultPolicyEntry
{
    [JsonPropertyName("app_class")]
    public string AppClass { get; set; } = string.Empty;

    [JsonPropertyName("default_action")]
    public string DefaultAction { get; set; } = string.Empty;

    [JsonPropertyName("notify_parent")]
    public bool? NotifyParent { get; set; }

    [JsonPropertyName("requires_approval")]
    public bool? RequiresApproval { get; set; }

    [JsonPropertyName("class_matchers")]
    public List<PolicyAppMatcher>? ClassMatchers { get; set; }
}

public sealed class DailyOverrideEntry
{
    [JsonPropertyName("tracking_key")]
    public string TrackingKey { get; set; } = string.Empty;

    [JsonPropertyName("override_type")]
    public string OverrideType { get; set; } = string.Empty;

    /// <summary>
    /// Both value fields are nullable and nothing here ties either one to OverrideType;
    /// AppliesToDate stays a raw string and is not parsed here.
    /// </summary>
    [JsonPropertyName("value_minutes")]
    public int? ValueMinutes { get; set; }

    [JsonPropertyName("value_timestamp")]
    public DateTimeOffset? ValueTimestamp { get; set; }

    [JsonPropertyName("applies_to_date")]
    public string AppliesToDate { get; set; } = string.Empty;

    [JsonPropertyName("transaction_id")]
    public string TransactionId { get; set; } = string.Empty;
}

public sealed class ScreenTimePolicy
{
    [JsonPropertyName("device_daily_limit_minutes")]
    public int? DeviceDailyLimitMinutes { get; set; }

    [JsonPropertyName("global_daily_limit_minutes")]
    public int? GlobalDailyLimitMinutes { get; set; }

    [JsonPropertyName("usage_accounting")]
    public UsageAccountingPolicyOptions? UsageAccounting { get; set; }

    [JsonPropertyName("devices")]
    public List<ScreenTimeDevicePolicy> Devices { get; set; } = new();

    /// <summary>
    /// Evaluates to true for every instance, whatever the limit fields hold.
    /// </summary>
    public bool HasAnyLimits => true;

    /// <summary>
    /// A missing device limit is checked as 480 minutes, the global limit is checked only when set,
    /// and a null Devices list counts as valid.
    /// </summary>
    public bool HasValidLimits =>
        AppPolicy.IsValidDailyLimitMinutes(DeviceDailyLimitMinutes ?? 480)
        && (!GlobalDailyLimitMinutes.HasValue || AppPolicy.IsValidDailyLimitMinutes(GlobalDailyLimitMinutes.Value))
        && (Devices?.All(device => device.HasValidRules) ?? true);

    /// <summary>
    /// Lazy iterator that yields each valid device entry first, then falls back to a flat device
    /// limit only if none was yielded, and finally adds the global limit. Several device entries
    /// all share the Device tracking key. Example: devices with 60 and 120 minute rules, plus a 300
    /// minute global limit, yield 3600, 7200 and 18000 seconds.
    /// </summary>
    public IEnumerable<ScreenTimeLimit> GetConfiguredLimits()
    {
        bool emittedDevicePolicy = false;
        // Devices with invalid rules are skipped without error, so a list where every entry is
        // invalid falls through to the flat limit below.
        foreach (var device in (Devices ?? []).Where(device => device.HasValidRules))
        {
            emittedDevicePolicy = true;
            yield return new ScreenTimeLimit(
                ScreenTimeTrackingKeys.Device,
                string.IsNullOrWhiteSpace(device.DisplayName) ? "Screen Time (This Device)" : device.DisplayName.Trim(),
                device.MaxDailyLimitSeconds);
        }

        if (!emittedDevicePolicy)
        {
            // When DeviceDailyLimitMinutes is null this uses 480 minutes, which gives 28800
            // seconds if AppPolicy accepts it.
            var deviceLimit = DeviceDailyLimitMinutes ?? 480;
            if (AppPolicy.IsValidDailyLimitMinutes(deviceLimit))
            {
                yield return new ScreenTimeLimit(ScreenTimeTrackingKeys.Device, "Screen Time (This Device)", deviceLimit * 60);
            }
        }

        // The global limit is yielded in addition to the device limit, never instead of it.
        if (GlobalDailyLimitMinutes.HasValue && AppPolicy.IsValidDailyLimitMinutes(GlobalDailyLimitMinutes.Value))
        {
            yield return new ScreenTimeLimit(ScreenTimeTrackingKeys.Global, "Screen Time (All Devices)", GlobalDailyLimitMinutes.Value * 60);
        }
    }

    /// <summary>
    /// Canonical short names that CoversAllWeekdays requires to be present after normalizing.
    /// </summary>
    private static readonly string[] WeekdayNames = ["mon", "tue", "wed", "thu", "fri", "sat", "sun"];

    /// <summary>
    /// Trims and lower-cases the input, then maps short and long forms to three-letter names; for
    /// example " Thurs" gives "thu". Unknown input gives an empty string and false. Calling Trim on
    /// a null value throws.
    /// </summary>
    public static bool TryNormalizeWeekday(string value, out string weekday)
    {
        weekday = value.Trim().ToLowerInvariant() switch
        {
            "mon" or "monday" => "mon",
            "tue" or "tues" or "tuesday" => "tue",
            "wed" or "wednesday" => "wed",
            "thu" or "thurs" or "thursday" => "thu",
            "fri" or "friday" => "fri",
            "sat" or "saturday" => "sat",
            "sun" or "sunday" => "sun",
            _ => string.Empty
        };
        return !string.IsNullOrWhiteSpace(weekday);
    }

    /// <summary>
    /// Each weekday must appear exactly once across all rules. An unknown name, or a repeat such as
    /// "mon" in one rule and "Monday" in another, returns false at once. For example, rules for
    /// mon–fri and sat,sun pass, while empty input fails because nothing was seen.
    /// </summary>
    public static bool CoversAllWeekdays(IEnumerable<ScreenTimeDayRule> rules)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rule in rules)
        {
            foreach (var value in rule.DaysOfWeek)
            {
                if (!TryNormalizeWeekday(value, out var weekday) || !seen.Add(weekday))
                {
                    return false;
                }
            }
        }

        return WeekdayNames.All(seen.Contains);
    }
}

/// <summary>
/// DailyLimitSeconds is in seconds; callers build it from minutes times 60.
/// </summary>
public readonly record struct ScreenTimeLimit(string TrackingKey, string DisplayName, int DailyLimitSeconds);

public sealed class ScreenTimeDevicePolicy
{
    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = string.Empty;

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("weekday_rules")]
    public List<ScreenTimeDayRule> WeekdayRules { get; set; } = new();

    [JsonPropertyName("usage_accounting")]
    public UsageAccountingPolicyOptions? UsageAccounting { get; set; }

    /// <summary>
    /// Only checks that rules exist; HasValidRules is what gates their use in GetConfiguredLimits.
    /// </summary>
    public bool HasAnyRules => WeekdayRules is { Count: > 0 };

    /// <summary>
    /// Needs a non-empty list, full coverage of the week with no duplicates, and a valid limit and
    /// valid intervals on every rule.
    /// </summary>
    public bool HasValidRules =>
        WeekdayRules is { Count: > 0 }
        && ScreenTimePolicy.CoversAllWeekdays(WeekdayRules)
        && WeekdayRules.All(rule => rule.HasValidLimit && rule.HasValidIntervals);

    /// <summary>
    /// Takes the largest day's minutes, so rules of 60 on weekdays and 120 on weekends give 7200
    /// seconds for every day. An empty list gives 0.
    /// </summary>
    public int MaxDailyLimitSeconds =>
        WeekdayRules is { Count: > 0 }
            ? WeekdayRules.Max(rule => rule.TotalLimitMinutes) * 60
            : 0;
}

public sealed class ScreenTimeDayRule
{
    [JsonPropertyName("total_limit_minutes")]
    public int TotalLimitMinutes { get; set; }

    [JsonPropertyName("days_of_week")]
    public string[] DaysOfWeek { get; set; } = Array.Empty<string>();

    [JsonPropertyName("allowed_intervals")]
    public LocalTimeRange[] AllowedIntervals { get; set; } = Array.Empty<LocalTimeRange>();

    /// <summary>
    /// Zero is allowed; 45 passes and 47 fails the multiple-of-five check.
    /// </summary>
    public bool HasValidLimit => TotalLimitMinutes >= 0 && TotalLimitMinutes % 5 == 0;

    /// <summary>
    /// A missing or empty interval array is valid. Otherwise every range must parse with start
    /// strictly before end. That rejects both equal bounds and ranges that wrap past midnight such
    /// as 22:00–02:00, even though Contains handles both cases.
    /// </summary>
    public bool HasValidIntervals => AllowedIntervals is not { Length: > 0 } || AllowedIntervals.All(range =>
        range.TryGetBounds(out var start, out var end) && start < end);
}

public sealed class LocalTimeRange
{
    [JsonPropertyName("start")]
    public string Start { get; set; } = string.Empty;

    [JsonPropertyName("end")]
    public string End { get; set; } = string.Empty;

    /// <summary>
    /// Tries the strict "HH:mm" form first and then a lenient invariant-culture parse. On any
    /// failure both outputs are reset to default.
    /// </summary>
    public bool TryGetBounds(out TimeOnly start, out TimeOnly end)
    {
        // The end value is set before start is parsed because an out parameter must be assigned on
        // every return path, including the early failure.
        end = default;
        if (!TimeOnly.TryParseExact(Start.Trim(), "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out start)
            && !TimeOnly.TryParse(Start.Trim(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out start))
        {
            start = default;
            return false;
        }

        if (!TryParseEnd(End.Trim(), out end))
        {
            start = default;
            end = default;
            return false;
        }

        return true;
    }

    private static bool TryParseEnd(string value, out TimeOnly end)
    {
        // TimeOnly cannot hold 24:00, so it maps to TimeOnly.MaxValue. This way "20:00"–"24:00"
        // passes the start < end check. Only these exact strings after trimming are mapped, and
        // only for the end bound.
        if (value is "24:00" or "24:00:00")
        {
            end = TimeOnly.MaxValue;
            return true;
        }

        return TimeOnly.TryParseExact(value, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out end)
            || TimeOnly.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out end);
    }

    /// <summary>
    /// The range is half-open, from start up to but not including end. Equal bounds mean the whole
    /// day, and start after end wraps midnight. For example, 22:00–06:00 contains 23:30 and 05:00
    /// but not 12:00. Unparseable bounds contain nothing.
    /// </summary>
    public bool Contains(TimeOnly localTime)
    {
        if (!TryGetBounds(out var start, out var end))
        {
            return false;
        }

        if (start == end)
        {
            return true;
        }

        return start < end ? localTime >= start && localTime < end : localTime >= start || localTime < end;
    }
}

public sealed class CompiledTimeLimitPolicyEntry
{
    [JsonPropertyName("policy_id")]
    public string? PolicyId { get; set; }

    [JsonPropertyName("target")]
    public TimeLimitTargetEntry Target { get; set; } = new();

    [JsonPropertyName("weekday_rules")]
    public List<ScreenTimeDayRule> WeekdayRules { get; set; } = new();

    [JsonPropertyName("usage_accounting")]
    public UsageAccountingPolicyOptions? UsageAccounting { get; set; }

    /// <summary>
    /// A blank key never matches. Both sides are normalized and then compared ignoring case, so a
    /// key that differs only in case or normalization still matches.
    /// </summary>
    public bool HasTarget(string trackingKey) =>
        !string.IsNullOrWhiteSpace(trackingKey)
        && string.Equals(AppPolicy.NormalizeTrackingKey(Target.TrackingKey), AppPolicy.NormalizeTrackingKey(trackingKey), StringComparison.OrdinalIgnoreCase);
}

public sealed class TimeLimitTargetEntry
{
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = string.Empty;

    [JsonPropertyName("tracking_key")]
    public string TrackingKey { get; set; } = string.Empty;

    [JsonPropertyName("display_name")]
    public string? DisplayName { get; set; }
}

public sealed class PolicyFileDocument
{
    /// <summary>
    /// Null when the document has no cache timestamp.
    /// </summary>
    [JsonPropertyName("cached_at_utc")]
    public DateTimeOffset? CachedAtUtc { get; set; }

    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("policy_revision")]
    public long? PolicyRevision { get; set; }

    [JsonPropertyName("policy_updated_at")]
    public DateTimeOffset? PolicyUpdatedAt { get; set; }

    [JsonPropertyName("policy_hash")]
    public string PolicyHash { get; set; } = string.Empty;

    [JsonPropertyName("child_bindings")]
    public List<PolicyChildBindingEntry> ChildBindings { get; set; } = new();

    [JsonPropertyName("policy_groups")]
    public List<PolicyGroupSummaryEntry> PolicyGroups { get; set; } = new();

    [JsonPropertyName("default_policies")]
    public List<AppPolicy> DefaultPolicies { get; set; } = new();

    [JsonPropertyName("child_policies")]
    public List<ChildPolicyEntry> ChildPolicies { get; set; } = new();

    /// <summary>The children: every SID the policy binds or gives rules, once.</summary>
    public IEnumerable<string> ChildSids() => ChildBindings.Select(binding => binding.UserSid)
        .Concat(ChildPolicies.Select(policy => policy.UserSid))
        .Where(sid => !string.IsNullOrWhiteSpace(sid))
        .Distinct(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Has no JSON attributes and only init-only setters, so its values are fixed once it is built.
/// </summary>
public sealed class ProcessSnapshot
{
    public int ProcessId { get; init; }

    public string AppName { get; init; } = string.Empty;

    public string UserSid { get; init; } = string.Empty;

    public string ExecutablePath { get; init; } = string.Empty;

    public string? PackageName { get; init; }

    public string? DesktopId { get; init; }

    public DateTimeOffset? CreationUtc { get; init; }
}

/// <summary>
/// CanRequestPermission is carried next to the allow decision so a caller can offer a request path
/// when IsAllowed is false.
/// </summary>
public readonly record struct PathPolicyEvaluation(
    bool IsAllowed,
    string NormalizedPath,
    string Decision,
    string Reason,
    bool CanRequestPermission);

public sealed class UsageRecord
{
    [JsonPropertyName("user_id")]
    public string UserId { get; set; } = string.Empty;

    [JsonPropertyName("app")]
    public string App { get; set; } = string.Empty;

    [JsonPropertyName("date")]
    public DateOnly Date { get; set; }

    [JsonPropertyName("used_seconds")]
    public int UsedSeconds { get; set; }

    /// <summary>
    /// Rebuilt from the current fields on every read, so a change to UserId, App or Date changes
    /// the key.
    /// </summary>
    public string Key => BuildKey(UserId, App, Date);

    /// <summary>
    /// Produces "yyyy-MM-dd|userId|normalizedApp". Only the app part is normalized, so the user id
    /// keeps its casing within the key.
    /// </summary>
    public static string BuildKey(string userId, string app, DateOnly date) =>
        $"{date:yyyy-MM-dd}|{userId}|{AppPolicy.NormalizeTrackingKey(app)}";
}

public static class ScreenTimeTrackingKeys
{
    /// <summary>
    /// The same constants are used as tracking keys by GetConfiguredLimits, so usage and limits for
    /// whole-device time line up under these strings.
    /// </summary>
    public const string Device = "screen:device";
    public const string Global = "screen:global";
}
