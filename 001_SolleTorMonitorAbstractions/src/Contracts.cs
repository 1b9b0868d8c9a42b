using System;
using System.Collections.Generic;

namespace SolleTor.Monitor.Abstractions;

/// <summary>
/// Represents the companion client context.
/// </summary>
public readonly record struct CompanionClientContext(
    string UserSid,
    int ProcessId,
    string ProcessName,
    int SessionId);

/// <summary>Child configured on the parent device harness.</summary>
public sealed record SolleTorHarnessChild(
    string ChildId,
    string WindowsUserName,
    string? WindowsSid,
    string DisplayName);

/// <summary>Parent-owned policy template.</summary>
public sealed record SolleTorHarnessPolicyTemplate(
    string DeviceId,
    HarnessScreenTimePolicy ScreenTime,
    IReadOnlyList<HarnessAppPolicy> DefaultAppPolicies,
    IReadOnlyList<HarnessAppPolicy> ChildAppPolicies);

/// <summary>Screen-time policy.</summary>
public sealed record HarnessScreenTimePolicy(
    int? DeviceDailyLimitMinutes,
    int? GlobalDailyLimitMinutes);

/// <summary>App-time policy.</summary>
public sealed record HarnessAppPolicy(
    string App,
    string DisplayName,
    int DailyLimitMinutes,
    IReadOnlyList<string> AllowedPathPrefixes);

/// <summary>
/// Projection of parent-side account information into child-device enrollment.
/// </summary>
public sealed record SolleTorEnrollmentAccountProjection(
    IReadOnlyList<string> ChildWindowsSids);

/// <summary>Result of a device lock request.</summary>
public sealed record DeviceLockResult(bool Succeeded, string Message)
{
    /// <summary>
    /// Succeeded is true here because the lock was requested, so callers should not read it as
    /// proof that the device is already locked; the message is stored unchanged for display or
    /// logging.
    /// </summary>
    public static DeviceLockResult Requested(string message) => new(true, message);

    /// <summary>
    /// The only other factory, with Succeeded false. Both factories pass the message through as
    /// given, so callers supply the reason text themselves, including null or empty text.
    /// </summary>
    public static DeviceLockResult Failed(string message) => new(false, message);
}

/// <summary>Monitor clock tick.</summary>
public readonly record struct MonitorTick(MonitorTickKind Kind, DateTimeOffset OccurredAtUtc);
