/*
 * Applies one remote command to a cached policy bundle by adding a daily override to the targeted
 * child's policy. Apply runs checks in a fixed order: command kind, subject id, child lookup,
 * tracking key, target existence, date and value. The first failed check returns an ignored or
 * rejected result. Payload fields are read through tolerant helpers that accept several alias
 * names, match them case-insensitively and coerce numbers, strings and booleans. The override is
 * added and the cache time stamped only after every check passes; an override with the same
 * transaction id is replaced.
 */
using System.Globalization;
using System.Text.Json;
using SolleTor.Keeper.MR.Models;

namespace SolleTor.Keeper.MR.Services;

public sealed class RemoteCommandPolicyApplicator
{
    /// <summary>
    /// appliedAtUtc anchors the default usage date, the block timestamp, unlock durations and the
    /// future-expiry check. dayResetTimeLocal matters only when the payload gives no date.
    /// </summary>
    public RemoteCommandPolicyApplicationResult Apply(
        PolicyFileDocument policyDocument,
        RemotePolicyCommand command,
        DateTimeOffset appliedAtUtc,
        string dayResetTimeLocal)
    {
        ArgumentNullException.ThrowIfNull(policyDocument);
        ArgumentNullException.ThrowIfNull(command);

        // Unknown kinds are ignored rather than rejected, so their details carry no normalized
        // kind and no subject.
        var commandKind = NormalizeCommandKind(command.CommandType);
        if (commandKind == RemotePolicyCommandKind.Unknown)
        {
            return RemoteCommandPolicyApplicationResult.Ignored(
                "Unsupported remote command type.",
                BuildBaseDetails(command, null, null));
        }

        // The first matching property in payload order wins, not the first alias listed here; see
        // TryGetProperty.
        var subjectPlatformId = ReadString(command.Payload, "subject_platform_id", "child_platform_id", "user_sid");
        if (string.IsNullOrWhiteSpace(subjectPlatformId))
        {
            return RemoteCommandPolicyApplicationResult.Rejected(
                "Remote command payload must include subject_platform_id, child_platform_id, or user_sid.",
                BuildBaseDetails(command, commandKind, null));
        }

        // Child entries are matched by UserSid, compared case-insensitively with whichever subject
        // alias was supplied; the first match is used.
        var childPolicy = policyDocument.ChildPolicies.FirstOrDefault(entry =>
            string.Equals(entry.UserSid, subjectPlatformId, StringComparison.OrdinalIgnoreCase));
        if (childPolicy is null)
        {
            return RemoteCommandPolicyApplicationResult.Rejected(
                "Remote command target child is not present in the cached policy bundle.",
                BuildBaseDetails(command, commandKind, subjectPlatformId));
        }

        // These defaults run before the later rejections, so a found child keeps its initialized
        // empty collections even if the command is then rejected. ChildPolicyHasTarget and the
        // override steps below dereference these members without null checks.
        childPolicy.ScreenTime ??= new ScreenTimePolicy();
        childPolicy.Policies ??= [];
        childPolicy.CompiledTimeLimitPolicies ??= [];
        childPolicy.DailyOverrides ??= [];

        var trackingKey = ResolveTrackingKey(command.Payload);
        if (string.IsNullOrWhiteSpace(trackingKey))
        {
            return RemoteCommandPolicyApplicationResult.Rejected(
                "Remote command payload must identify a target tracking key, app key, group, or app.",
                BuildBaseDetails(command, commandKind, subjectPlatformId));
        }

        // Normalizing here means the target check and the stored override both use the same
        // canonical key.
        trackingKey = AppPolicy.NormalizeTrackingKey(trackingKey);
        if (!ChildPolicyHasTarget(childPolicy, trackingKey, commandKind))
        {
            return RemoteCommandPolicyApplicationResult.Rejected(
                "Remote command target is not present in the cached child policy.",
                BuildDetails(command, commandKind, subjectPlatformId, trackingKey, null, null, null));
        }

        // A missing date falls back to the usage day computed from appliedAtUtc and the reset
        // time. A present but malformed date comes back null and is rejected here.
        var appliesToDate = ResolveAppliesToDate(command.Payload, appliedAtUtc, dayResetTimeLocal);
        if (string.IsNullOrWhiteSpace(appliesToDate))
        {
            return RemoteCommandPolicyApplicationResult.Rejected(
                "Remote command payload includes an invalid applies_to_date.",
                BuildDetails(command, commandKind, subjectPlatformId, trackingKey, null, null, null));
        }

        // Each value depends on the kind. An extra-time command yields minutes and a null
        // timestamp, a block yields the application time and null minutes, and an unlock yields an
        // expiry and null minutes.
        var overrideType = ResolveOverrideType(command.Payload, commandKind);
        var valueMinutes = ResolveValueMinutes(command.Payload, commandKind);
        var valueTimestamp = ResolveValueTimestamp(command.Payload, commandKind, appliedAtUtc);
        var validationError = ValidateOverrideValue(commandKind, valueMinutes, valueTimestamp, appliedAtUtc);
        if (validationError is not null)
        {
            return RemoteCommandPolicyApplicationResult.Rejected(
                validationError,
                BuildDetails(command, commandKind, subjectPlatformId, trackingKey, appliesToDate, valueMinutes, valueTimestamp));
        }

        // With no id in the payload, the command id is used in hyphenated form. Resending the same
        // command therefore replaces its own earlier override instead of adding a second one.
        var transactionId = ReadString(command.Payload, "transaction_id", "source_id", "request_id")
                            ?? command.CommandId.ToString("D");
        // Removing every case-insensitive match first leaves exactly one override per transaction
        // id after the add, however often the command is replayed.
        childPolicy.DailyOverrides.RemoveAll(existing =>
            string.Equals(existing.TransactionId, transactionId, StringComparison.OrdinalIgnoreCase));
        childPolicy.DailyOverrides.Add(new DailyOverrideEntry
        {
            TrackingKey = trackingKey,
            OverrideType = overrideType,
            ValueMinutes = valueMinutes,
            ValueTimestamp = valueTimestamp,
            AppliesToDate = appliesToDate,
            TransactionId = transactionId
        });

        // The cache timestamp moves only on a successful apply.
        policyDocument.CachedAtUtc = appliedAtUtc;
        return RemoteCommandPolicyApplicationResult.Applied(
            "Remote command was applied to the cached policy bundle.",
            BuildDetails(command, commandKind, subjectPlatformId, trackingKey, appliesToDate, valueMinutes, valueTimestamp));
    }

    /// <summary>
    /// Aliases collapse to four kinds. For example, " Grant-Extra-Time" normalizes to
    /// grant_extra_time and becomes ExtraTime, while any unlisted type becomes Unknown.
    /// </summary>
    private static RemotePolicyCommandKind NormalizeCommandKind(string commandType)
    {
        var normalized = NormalizeToken(commandType);
        return normalized switch
        {
            "block" or "block_now" => RemotePolicyCommandKind.Block,
            "unblock" or "clear_block" or "clear_block_now" => RemotePolicyCommandKind.Unblock,
            "temporary_unlock" or "temporary_unlock_until" or "unlock" => RemotePolicyCommandKind.TemporaryUnlock,
            "add_minutes" or "grant_extra_time" or "grant_extra_minutes" or "extra_time" => RemotePolicyCommandKind.ExtraTime,
            _ => RemotePolicyCommandKind.Unknown
        };
    }

    /// <summary>
    /// For block commands, an explicit false in blocked_now or blocked stores unblock instead. A
    /// missing or unparseable flag keeps block. Apply returns earlier for Unknown, so the
    /// empty-string branch is not reached from it.
    /// </summary>
    private static string ResolveOverrideType(JsonElement payload, RemotePolicyCommandKind commandKind)
    {
        return commandKind switch
        {
            RemotePolicyCommandKind.Block => ReadBool(payload, "blocked_now", "blocked") != false ? "block" : "unblock",
            RemotePolicyCommandKind.Unblock => "unblock",
            RemotePolicyCommandKind.TemporaryUnlock => "temporary_unlock",
            RemotePolicyCommandKind.ExtraTime => "add_minutes",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Only extra-time commands carry minutes here; unlock durations are read separately and turned
    /// into a timestamp.
    /// </summary>
    private static int? ResolveValueMinutes(JsonElement payload, RemotePolicyCommandKind commandKind)
    {
        return commandKind == RemotePolicyCommandKind.ExtraTime
            ? ReadInt(payload, "value_minutes", "minutes", "extra_minutes", "granted_minutes")
            : null;
    }

    private static DateTimeOffset? ResolveValueTimestamp(
        JsonElement payload,
        RemotePolicyCommandKind commandKind,
        DateTimeOffset appliedAtUtc)
    {
        if (commandKind == RemotePolicyCommandKind.Block)
        {
            return appliedAtUtc.ToUniversalTime();
        }

        if (commandKind != RemotePolicyCommandKind.TemporaryUnlock)
        {
            return null;
        }

        // An explicit expiry wins over a duration; the duration aliases are consulted only when no
        // timestamp alias parses.
        var explicitValue = ReadDateTimeOffset(payload, "value_timestamp", "temporary_unlock_until", "unlock_until", "until", "expires_at");
        if (explicitValue.HasValue)
        {
            return explicitValue.Value.ToUniversalTime();
        }

        var durationMinutes = ReadInt(payload, "value_minutes", "minutes", "duration_minutes", "unlock_minutes");
        // A duration of 30 yields appliedAtUtc plus 30 minutes. A missing, zero or negative
        // duration yields null, which validation then rejects.
        return durationMinutes is > 0 ? appliedAtUtc.AddMinutes(durationMinutes.Value) : null;
    }

    private static string? ValidateOverrideValue(
        RemotePolicyCommandKind commandKind,
        int? valueMinutes,
        DateTimeOffset? valueTimestamp,
        DateTimeOffset appliedAtUtc)
    {
        // Block and unblock always pass; only unlock timestamps and extra-time minutes are
        // checked. An unlock ending exactly at appliedAtUtc counts as not in the future and is
        // rejected.
        return commandKind switch
        {
            RemotePolicyCommandKind.TemporaryUnlock when valueTimestamp is null =>
                "Temporary unlock commands must include an unlock timestamp or positive duration.",
            RemotePolicyCommandKind.TemporaryUnlock when valueTimestamp <= appliedAtUtc =>
                "Temporary unlock commands must expire in the future.",
            RemotePolicyCommandKind.ExtraTime when valueMinutes is null or <= 0 =>
                "Extra-time commands must include a positive minute value.",
            _ => null
        };
    }

    private static string? ResolveAppliesToDate(JsonElement payload, DateTimeOffset appliedAtUtc, string dayResetTimeLocal)
    {
        var requested = ReadString(payload, "applies_to_date", "usage_date");
        if (string.IsNullOrWhiteSpace(requested))
        {
            return RemoteUsageSnapshotMapper.GetUsageDate(appliedAtUtc, dayResetTimeLocal);
        }

        // Only the exact yyyy-MM-dd form is accepted and re-emitted in the same invariant form. A
        // value with a time part or another layout fails and returns null.
        return DateOnly.TryParseExact(requested, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : null;
    }

    private static string? ResolveTrackingKey(JsonElement payload)
    {
        // The kind is read up front but affects only an explicit key.
        var kind = NormalizeToken(ReadString(payload, "target_kind", "kind") ?? string.Empty);
        var explicitKey = ReadString(payload, "tracking_key", "target_key");
        if (!string.IsNullOrWhiteSpace(explicitKey))
        {
            explicitKey = explicitKey.Trim();
            // With kind group, a bare key gains the group: prefix, so homework becomes
            // group:homework. A key already starting with group:, in any case, is kept as is.
            return kind is "group" && !explicitKey.StartsWith("group:", StringComparison.OrdinalIgnoreCase)
                ? $"group:{explicitKey}"
                : explicitKey;
        }

        // After the explicit key, the fallbacks in order are group_id, then app_key, then app or
        // app_name; the first non-blank one decides.
        var groupId = ReadString(payload, "group_id");
        if (!string.IsNullOrWhiteSpace(groupId))
        {
            return $"group:{groupId.Trim()}";
        }

        var appKey = ReadString(payload, "app_key");
        if (!string.IsNullOrWhiteSpace(appKey))
        {
            return AppPolicy.NormalizeAppKey(appKey);
        }

        var app = ReadString(payload, "app", "app_name");
        return !string.IsNullOrWhiteSpace(app) ? AppPolicy.NormalizeAppName(app) : null;
    }

    private static bool ChildPolicyHasTarget(ChildPolicyEntry childPolicy, string trackingKey, RemotePolicyCommandKind commandKind)
    {
        // The device and global screen keys accept only extra-time commands, and only when the
        // child has a matching limit or device rules configured. A block or unlock aimed at them
        // is rejected.
        if (trackingKey.Equals("screen:device", StringComparison.OrdinalIgnoreCase))
        {
            return commandKind == RemotePolicyCommandKind.ExtraTime
                && (childPolicy.ScreenTime.DeviceDailyLimitMinutes.HasValue
                    || childPolicy.ScreenTime.Devices?.Any(device => device.HasAnyRules) == true);
        }

        if (trackingKey.Equals("screen:global", StringComparison.OrdinalIgnoreCase))
        {
            return commandKind == RemotePolicyCommandKind.ExtraTime
                && childPolicy.ScreenTime.GlobalDailyLimitMinutes.HasValue;
        }

        // Other keys match a per-app policy by tracking key, app key or normalized app name, or
        // any compiled time-limit policy whose HasTarget accepts the key.
        return childPolicy.Policies.Any(policy =>
                   string.Equals(policy.EffectiveTrackingKey, trackingKey, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(policy.EffectiveAppKey, trackingKey, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(policy.NormalizedApp, trackingKey, StringComparison.OrdinalIgnoreCase))
               || childPolicy.CompiledTimeLimitPolicies.Any(policy => policy.HasTarget(trackingKey));
    }

    private static Dictionary<string, object?> BuildBaseDetails(
        RemotePolicyCommand command,
        RemotePolicyCommandKind? commandKind,
        string? subjectPlatformId) =>
        BuildDetails(command, commandKind, subjectPlatformId, null, null, null, null);

    /// <summary>
    /// Every key is always present. Stages not yet reached stay null, which shows how far
    /// processing got before the result was produced.
    /// </summary>
    private static Dictionary<string, object?> BuildDetails(
        RemotePolicyCommand command,
        RemotePolicyCommandKind? commandKind,
        string? subjectPlatformId,
        string? trackingKey,
        string? appliesToDate,
        int? valueMinutes,
        DateTimeOffset? valueTimestamp) =>
        new()
        {
            ["command_type"] = command.CommandType,
            ["normalized_command_type"] = commandKind?.ToString(),
            ["subject_platform_id"] = subjectPlatformId,
            ["tracking_key"] = trackingKey,
            ["applies_to_date"] = appliesToDate,
            ["value_minutes"] = valueMinutes,
            ["value_timestamp"] = valueTimestamp
        };

    /// <summary>
    /// For example, " Block-Now " becomes block_now.
    /// </summary>
    private static string NormalizeToken(string value) => value.Trim().Replace('-', '_').ToLowerInvariant();

    /// <summary>
    /// Numbers come back as their raw JSON text and booleans as true or false, so numeric or
    /// boolean ids still read as strings. Blank strings, nulls, objects and arrays give null.
    /// </summary>
    private static string? ReadString(JsonElement payload, params string[] names)
    {
        if (!TryGetProperty(payload, names, out var property))
        {
            return null;
        }

        return property.ValueKind switch
        {
            JsonValueKind.String => NormalizeOptional(property.GetString()),
            JsonValueKind.Number => property.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null
        };
    }

    private static int? ReadInt(JsonElement payload, params string[] names)
    {
        if (!TryGetProperty(payload, names, out var property))
        {
            return null;
        }

        // An integer that fits Int32 is taken directly, and a numeric string such as "15" is
        // parsed with the invariant culture. Fractions, out-of-range numbers and other kinds give
        // null.
        if (property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out var numeric))
        {
            return numeric;
        }

        return property.ValueKind == JsonValueKind.String
               && int.TryParse(property.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out numeric)
            ? numeric
            : null;
    }

    private static bool? ReadBool(JsonElement payload, params string[] names)
    {
        if (!TryGetProperty(payload, names, out var property))
        {
            return null;
        }

        // String flags go through bool.TryParse, which ignores case, so "False" counts as false.
        // Any other text gives null.
        return property.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(property.GetString(), out var parsed) => parsed,
            _ => null
        };
    }

    private static DateTimeOffset? ReadDateTimeOffset(JsonElement payload, params string[] names)
    {
        var raw = ReadString(payload, names);
        // A missing value fails the parse and yields null. A timestamp without an offset is taken
        // as UTC, and every result is adjusted to UTC.
        return DateTimeOffset.TryParse(
            raw,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? parsed
            : null;
    }

    private static bool TryGetProperty(JsonElement payload, string[] names, out JsonElement property)
    {
        property = default;
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // Properties are scanned in payload order, and the first whose name matches any alias
        // case-insensitively wins. With both user_sid and subject_platform_id present, whichever
        // comes first in the JSON is used. A non-object payload matches nothing.
        foreach (var entry in payload.EnumerateObject())
        {
            if (names.Any(name => string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                property = entry.Value;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Blank text becomes null so callers can test presence with a single null check; other text is
    /// trimmed.
    /// </summary>
    private static string? NormalizeOptional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private enum RemotePolicyCommandKind
    {
        /// <summary>
        /// Unknown is the default value and marks command types missing from the alias table.
        /// </summary>
        Unknown,
        Block,
        Unblock,
        TemporaryUnlock,
        ExtraTime
    }
}
