/*
 * JSON view classes for one subject: session flags plus nested screen-time and lock sections. All
 * properties are init-only, so they are filled through object initializers. The attributes fix the
 * snake_case JSON names, so renaming a C# property leaves the output unchanged.
 */
using System.Text.Json.Serialization;

namespace SolleTor.Keeper.MR.Services;

internal sealed class DemoSubjectView
{
    [JsonPropertyName("user_sid")]
    public string UserSid { get; init; } = string.Empty;

    [JsonPropertyName("has_screen_device_policy")]
    public bool HasScreenDevicePolicy { get; init; }

    [JsonPropertyName("has_session")]
    public bool HasSession { get; init; }

    /// <summary>
    /// Nullable so that a subject without a session can emit null here. The class itself does not
    /// keep this value consistent with HasSession.
    /// </summary>
    [JsonPropertyName("session_id")]
    public int? SessionId { get; init; }

    [JsonPropertyName("session_unlocked")]
    public bool SessionUnlocked { get; init; }

    [JsonPropertyName("session_known_locked")]
    public bool SessionKnownLocked { get; init; }

    /// <summary>
    /// The null! default only silences the nullability warning. The value stays null unless an
    /// initializer sets it, so producers need to assign both Device and Lock.
    /// </summary>
    [JsonPropertyName("device")]
    public DemoDeviceScreenTimeView Device { get; init; } = null!;

    [JsonPropertyName("lock")]
    public DemoDeviceLockView Lock { get; init; } = null!;
}

internal sealed class DemoDeviceScreenTimeView
{
    [JsonPropertyName("state")]
    public string State { get; init; } = string.Empty;

    [JsonPropertyName("reason_code")]
    public string ReasonCode { get; init; } = string.Empty;

    [JsonPropertyName("daily_limit_seconds")]
    public int DailyLimitSeconds { get; init; }

    [JsonPropertyName("remaining_seconds")]
    public int RemainingSeconds { get; init; }

    [JsonPropertyName("billable_seconds")]
    public int BillableSeconds { get; init; }

    [JsonPropertyName("foreground_seconds")]
    public int ForegroundSeconds { get; init; }

    [JsonPropertyName("locked_seconds")]
    public int LockedSeconds { get; init; }

    [JsonPropertyName("is_limit_exhausted")]
    public bool IsLimitExhausted { get; init; }
}

internal sealed class DemoDeviceLockView
{
    [JsonPropertyName("should_lock_now")]
    public bool ShouldLockNow { get; init; }

    [JsonPropertyName("remaining_seconds")]
    public int RemainingSeconds { get; init; }

    [JsonPropertyName("unlock_count")]
    public int UnlockCount { get; init; }

    [JsonPropertyName("command_id")]
    public string CommandId { get; init; } = string.Empty;
}
