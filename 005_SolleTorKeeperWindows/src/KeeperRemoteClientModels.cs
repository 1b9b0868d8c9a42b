/*
 * Records for device check-ins, process and location snapshots, authenticator updates and
 * integrity reports exchanged between the device and the remote service.
 */
namespace SolleTor.Keeper.Windows;

public sealed record KeeperRemoteUpdateAuthenticatorRequest(string DeviceToken, string Authenticator);

internal sealed record KeeperRemoteUpdateAuthenticatorResponse(KeeperRemotePairStatusResponse Status);

public sealed record KeeperRemoteExceptionEntry(string Date, long Times);

/// <summary>
/// Launches, Duration and ActiveDurationSeconds are plain longs; nothing here checks their unit or
/// range.
/// </summary>
public sealed record KeeperRemoteProcessEntry(string Name, string KillUri, long Launches, long Duration, long ActiveDurationSeconds);

public sealed record KeeperRemoteProcessSnapshot(string RecordedAt, IReadOnlyList<KeeperRemoteProcessEntry> Processes);

/// <summary>
/// Every coordinate is nullable, so a snapshot can carry a Label without a position fix.
/// </summary>
public sealed record KeeperRemoteLocationSnapshot(decimal? Latitude, decimal? Longitude, decimal? Accuracy, string Label);

public sealed record KeeperRemoteDeviceSnapshot(KeeperRemoteLocationSnapshot? Location, KeeperRemoteProcessSnapshot? Uptime);

/// <summary>
/// Snapshot and Exceptions default to null, so a minimal check-in needs only the device token and
/// ObservedAt.
/// </summary>
public sealed record KeeperRemoteCheckInRequest(
    string DeviceToken,
    decimal ObservedAt,
    KeeperRemoteDeviceSnapshot? Snapshot = null,
    IReadOnlyDictionary<string, KeeperRemoteExceptionEntry>? Exceptions = null);

/// <summary>
/// Acknowledged defaults to true when it is not supplied; both server time fields are nullable.
/// </summary>
public sealed record KeeperRemoteCheckInResponse(
    long? ServerTime,
    long? ServerTimeSeconds,
    bool Acknowledged = true);

/// <summary>
/// Pairs a KeeperSafeguardReport, the type KeeperSafeguardChecker.Check returns, with the device
/// token.
/// </summary>
public sealed record KeeperRemoteAxisIntegrityRequest(
    string DeviceToken,
    KeeperSafeguardReport Report);

public sealed record KeeperRemoteAxisIntegrityResponse(bool Acknowledged = true);
