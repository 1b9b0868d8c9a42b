namespace SolleTor.Configuration.Abstractions;

/// <summary>
/// Per-device enrollment status from the <c>RemoteSync</c> registry policy.
/// </summary>
public sealed record RemoteSyncEnrollmentStatus(
    bool Enabled,
    string BaseUrl,
    string DeviceName,
    bool HasPendingEnrollmentCode,
    IReadOnlyList<string> ChildWindowsSids);
