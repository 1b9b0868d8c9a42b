/*
 * Keeps an in-memory set of blocked executable launches per user and lets a user turn one of them
 * into a permission request. A submitted request is appended as one JSON line to the configured
 * request log. RecordBlockedPathAsync records blocks, GetPendingForUserAsync lists them,
 * SubmitRequestAsync submits each one once, and RemoveEntriesAsync clears them. A single semaphore
 * serializes all access to the dictionary. Only submissions touch the disk; this class does not
 * persist the pending set.
 */
using System.Text.Json;
using SolleTor.Keeper.MR.Models;
using SolleTor.Keeper.MR.Options;
using SolleTor.Monitor.Abstractions;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

public sealed class PathPermissionRequestStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = false
    };

    private readonly string _requestLogFilePath;
    private readonly ISolleTorClock _clock;
    /// <summary>
    /// A lock with one slot that can be awaited; every dictionary read or write happens while
    /// holding it, and each holder releases it in a finally block.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);
    /// <summary>
    /// Keyed by BuildKey's user|trackingKey|path string, compared without regard to case, so each
    /// user, app and executable has one entry.
    /// </summary>
    private readonly Dictionary<string, PendingPathPermissionRequest> _pendingByKey = new(StringComparer.OrdinalIgnoreCase);

    public PathPermissionRequestStore(IOptions<MonitoringOptions> options, ISolleTorClock? clock = null)
    {
        _requestLogFilePath = MonitoringPathResolver.ResolveFilePath(options.Value, options.Value.PathPermissionRequestLogPath);
        // A supplied clock sets the RequestedAtUtc stamps; otherwise the system clock is used.
        _clock = clock ?? new SystemSolleTorClock();
    }

    public async Task RecordBlockedPathAsync(
        string userSid,
        string trackingKey,
        string displayName,
        string executablePath,
        DateTimeOffset blockedAtUtc,
        CancellationToken cancellationToken)
    {
        var normalizedTrackingKey = AppPolicy.NormalizeTrackingKey(trackingKey);
        var normalizedPath = AppPolicy.NormalizeExecutablePath(executablePath);
        // A block with no user, or whose key or path normalizes to blank, is dropped without an
        // error.
        if (string.IsNullOrWhiteSpace(userSid) || string.IsNullOrWhiteSpace(normalizedTrackingKey) || string.IsNullOrWhiteSpace(normalizedPath))
        {
            return;
        }

        var key = BuildKey(userSid, normalizedTrackingKey, normalizedPath);
        await _mutex.WaitAsync(cancellationToken);
        try
        {
            // A repeat block refreshes the name and time but keeps RequestedAtUtc, so a path that
            // was already submitted is not reopened for another request.
            if (_pendingByKey.TryGetValue(key, out var existing))
            {
                existing.DisplayName = displayName;
                existing.LastBlockedAtUtc = blockedAtUtc;
                return;
            }

            _pendingByKey[key] = new PendingPathPermissionRequest
            {
                UserSid = userSid,
                TrackingKey = normalizedTrackingKey,
                DisplayName = displayName,
                ExecutablePath = normalizedPath,
                LastBlockedAtUtc = blockedAtUtc
            };
        }
        finally
        {
            _mutex.Release();
        }
    }

    public async Task<IReadOnlyList<PendingPathPermissionRequest>> GetPendingForUserAsync(string userSid, CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken);
        try
        {
            // Returns copies, newest block first and ties ordered by display name, so callers
            // cannot alter the stored entries; a user with nothing pending gets an empty array.
            return _pendingByKey.Values
                .Where(request => request.UserSid.Equals(userSid, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(request => request.LastBlockedAtUtc)
                .ThenBy(request => request.DisplayName, StringComparer.OrdinalIgnoreCase)
                .Select(Clone)
                .ToArray();
        }
        finally
        {
            _mutex.Release();
        }
    }

    public async Task RemoveEntriesAsync(IEnumerable<(string UserSid, string TrackingKey, string ExecutablePath)> entries, CancellationToken cancellationToken)
    {
        // Keys are normalized the same way as when recorded, so callers may pass raw values;
        // duplicates collapse, and empty input returns before the lock is taken.
        var keys = entries
            .Select(entry => BuildKey(entry.UserSid, AppPolicy.NormalizeTrackingKey(entry.TrackingKey), AppPolicy.NormalizeExecutablePath(entry.ExecutablePath)))
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (keys.Length == 0)
        {
            return;
        }

        await _mutex.WaitAsync(cancellationToken);
        try
        {
            foreach (var key in keys)
            {
                // Removing a key that is not present does nothing.
                _pendingByKey.Remove(key);
            }
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Succeeds once per pending entry. Missing details, no matching block or an earlier submission
    /// each return a failure result instead of throwing. Only a failed log write throws, and it
    /// does so after undoing the mark.
    /// </summary>
    public async Task<PathPermissionSubmissionResult> SubmitRequestAsync(
        string userSid,
        string trackingKey,
        string executablePath,
        CancellationToken cancellationToken)
    {
        var normalizedTrackingKey = AppPolicy.NormalizeTrackingKey(trackingKey);
        var normalizedPath = AppPolicy.NormalizeExecutablePath(executablePath);
        if (string.IsNullOrWhiteSpace(userSid) || string.IsNullOrWhiteSpace(normalizedTrackingKey) || string.IsNullOrWhiteSpace(normalizedPath))
        {
            return new PathPermissionSubmissionResult(false, "Missing blocked-path request details.");
        }

        PendingPathPermissionRequest? request;
        await _mutex.WaitAsync(cancellationToken);
        try
        {
            var key = BuildKey(userSid, normalizedTrackingKey, normalizedPath);
            if (!_pendingByKey.TryGetValue(key, out request))
            {
                return new PathPermissionSubmissionResult(false, "No blocked path is pending for that app and executable.");
            }

            if (request.RequestedAtUtc is not null)
            {
                return new PathPermissionSubmissionResult(false, "Permission was already requested for this blocked path.");
            }

            // Marked inside the lock, so two concurrent submissions for the same key cannot both
            // pass the check above.
            request.RequestedAtUtc = _clock.UtcNow;
        }
        finally
        {
            _mutex.Release();
        }

        // The log entry is built and written outside the lock. If the append fails, the mark is
        // cleared so the request can be submitted again.
        var logEntry = new PathPermissionRequestLogEntry
        {
            UserSid = request.UserSid,
            TrackingKey = request.TrackingKey,
            DisplayName = request.DisplayName,
            ExecutablePath = request.ExecutablePath,
            LastBlockedAtUtc = request.LastBlockedAtUtc,
            RequestedAtUtc = request.RequestedAtUtc.Value
        };

        try
        {
            await AppendRequestLogEntryAsync(logEntry, cancellationToken);
        }
        catch
        {
            // CancellationToken.None makes sure the rollback still takes the lock, even when the
            // caller's token caused the failure.
            await _mutex.WaitAsync(CancellationToken.None);
            try
            {
                request.RequestedAtUtc = null;
            }
            finally
            {
                _mutex.Release();
            }

            throw;
        }

        return new PathPermissionSubmissionResult(true, $"{request.DisplayName}: permission request submitted for {request.ExecutablePath}.");
    }

    private async Task AppendRequestLogEntryAsync(PathPermissionRequestLogEntry entry, CancellationToken cancellationToken)
    {
        var directoryPath = Path.GetDirectoryName(_requestLogFilePath);
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        // Append mode creates the file if absent and writes at its end, and FileShare.Read lets
        // readers open the log during the write. Non-indented serialization keeps each entry on a
        // single line.
        await using var stream = new FileStream(_requestLogFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
        await using var writer = new StreamWriter(stream);
        var payload = JsonSerializer.Serialize(entry, SerializerOptions);
        await writer.WriteLineAsync(payload.AsMemory(), cancellationToken);
        await writer.FlushAsync(cancellationToken);
    }

    private static PendingPathPermissionRequest Clone(PendingPathPermissionRequest request)
    {
        return new PendingPathPermissionRequest
        {
            UserSid = request.UserSid,
            TrackingKey = request.TrackingKey,
            DisplayName = request.DisplayName,
            ExecutablePath = request.ExecutablePath,
            LastBlockedAtUtc = request.LastBlockedAtUtc,
            RequestedAtUtc = request.RequestedAtUtc
        };
    }

    private static string BuildKey(string userSid, string trackingKey, string executablePath)
    {
        // For example, user u1, key app and path c:\a.exe give u1|app|c:\a.exe.
        return $"{userSid}|{trackingKey}|{executablePath}";
    }
}

/// <summary>
/// One blocked path held by the store; RequestedAtUtc is null until the entry has been submitted.
/// </summary>
public sealed class PendingPathPermissionRequest
{
    public string UserSid { get; set; } = string.Empty;

    public string TrackingKey { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string ExecutablePath { get; set; } = string.Empty;

    public DateTimeOffset LastBlockedAtUtc { get; set; }

    public DateTimeOffset? RequestedAtUtc { get; set; }
}
