namespace SolleTor.Keeper.Windows;

// Types that KeeperRemoteClient uses and no other file defines, with the members it and its
// callers read. The wire types go through KeeperRemoteJsonContext (snake_case, nulls omitted).

/// <summary>
/// One child profile of the parent account. WebMonitoring is "sites", "off", or "" when unknown.
/// </summary>
public sealed class KeeperRemoteChildSummary
{
    public string Id { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    /// <summary>The Windows SID the child is bound to on this PC, or "".</summary>
    public string PrimaryPlatformId { get; init; } = string.Empty;
    public string WebMonitoring { get; init; } = string.Empty;
}

/// <summary>Parent sign-in (email, password) or sign-up (also DisplayName and AcceptTerms).</summary>
public sealed class KeeperRemoteParentAccountRequest
{
    public string ApiBaseUrl { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public bool AcceptTerms { get; init; }
}

/// <summary>Parent credentials plus the child accounts to enroll this device with, keyed by SID.</summary>
public sealed class KeeperRemoteEnrollmentRequest
{
    public string ApiBaseUrl { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
    public string? DeviceName { get; init; }
    public IReadOnlyList<string> ChildWindowsSids { get; init; } = [];
    public IReadOnlyDictionary<string, string>? ChildNicknames { get; init; }
    public IReadOnlyDictionary<string, string>? ChildLinks { get; init; }
}

public sealed class KeeperRemotePairClaimResult
{
    public bool Succeeded { get; init; }
    /// <summary>Passed to PollPairingStatusAsync until the parent decides.</summary>
    public string ClaimToken { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

/// <summary>The web monitoring levels a child can have.</summary>
public static class KeeperWebMonitoring
{
    /// <summary>"sites" or "off", ignoring case and spaces; any other value gives "".</summary>
    public static string Normalize(string? level)
    {
        var value = (level ?? string.Empty).Trim().ToLowerInvariant();
        return value is "sites" or "off" ? value : string.Empty;
    }
}

internal sealed class KeeperRemoteWebMonitoringResponse
{
    public string? Level { get; init; }
}

/// <summary>One child's policy in a device's policy bundle, keyed by the child's Windows SID.</summary>
internal sealed class KeeperRemotePolicyChildPolicy
{
    public string? UserSid { get; init; }
    public string? WebMonitoring { get; init; }
}

// The usage report classes in KeeperRemoteProduct.cs name these two payloads. Only the older
// client (KeeperRemoteClient.2.cs, out of the build) fills them, so no member is read yet.
internal sealed class KeeperRemoteWarningPayload;

internal sealed class KeeperRemoteStatePayload;
