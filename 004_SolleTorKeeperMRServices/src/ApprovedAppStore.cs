using System.Text.Json;
using SolleTor.Keeper.MR.Models;
using SolleTor.Keeper.MR.Options;
using SolleTor.Monitor.Abstractions;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Apps a parent approved for a child, optionally only for one executable path and until a time.
/// Every approval and revocation is appended as one JSON line to ApprovedAppLogPath, and the log is
/// replayed when the store is created, so the last line for an app decides.
/// </summary>
public sealed class ApprovedAppStore
{
    private const string ApproveAction = "approve";
    private const string RevokeAction = "revoke";

    private readonly string _logFilePath;
    private readonly ISolleTorClock _clock;
    private readonly SemaphoreSlim _mutex = new(1, 1);
    private readonly Dictionary<string, ApprovedAppEntry> _byKey = new(StringComparer.OrdinalIgnoreCase);

    public ApprovedAppStore(IOptions<MonitoringOptions> options, ISolleTorClock clock)
    {
        _logFilePath = MonitoringPathResolver.ResolveFilePath(options.Value, options.Value.ApprovedAppLogPath);
        _clock = clock;
        Replay();
    }

    public Task ApproveAsync(
        string userSid,
        string appName,
        string? executablePath,
        DateTimeOffset? approvedUntilUtc,
        string updatedBySid,
        CancellationToken cancellationToken)
    {
        return AppendAsync(new ApprovedAppEntry
        {
            Action = ApproveAction,
            UserSid = userSid,
            AppName = AppPolicy.NormalizeAppName(appName),
            ExecutablePath = NormalizePath(executablePath),
            ApprovedUntilUtc = approvedUntilUtc,
            ApprovedAtUtc = _clock.UtcNow,
            UpdatedBySid = updatedBySid
        }, cancellationToken);
    }

    public Task RevokeAsync(
        string userSid,
        string appName,
        string? executablePath,
        string updatedBySid,
        CancellationToken cancellationToken)
    {
        return AppendAsync(new ApprovedAppEntry
        {
            Action = RevokeAction,
            UserSid = userSid,
            AppName = AppPolicy.NormalizeAppName(appName),
            ExecutablePath = NormalizePath(executablePath),
            ApprovedAtUtc = _clock.UtcNow,
            UpdatedBySid = updatedBySid
        }, cancellationToken);
    }

    /// <summary>
    /// The user's approvals still in force, by app name.
    /// </summary>
    public IReadOnlyList<ApprovedAppEntry> GetApprovalsForUser(string userSid)
    {
        var nowUtc = _clock.UtcNow;
        lock (_byKey)
        {
            return _byKey.Values
                .Where(entry => entry.UserSid.Equals(userSid, StringComparison.OrdinalIgnoreCase) && IsActive(entry, nowUtc))
                .OrderBy(entry => entry.AppName, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }

    /// <summary>
    /// An approval without a path covers the app wherever it runs from; one with a path covers
    /// only that executable.
    /// </summary>
    public bool IsApproved(string userSid, string appName, string? executablePath, DateTimeOffset nowUtc)
    {
        var normalizedApp = AppPolicy.NormalizeAppName(appName);
        var path = NormalizePath(executablePath);
        lock (_byKey)
        {
            return (_byKey.TryGetValue(BuildKey(userSid, normalizedApp, string.Empty), out var anyPath) && IsActive(anyPath, nowUtc))
                || (path.Length > 0 && _byKey.TryGetValue(BuildKey(userSid, normalizedApp, path), out var exact) && IsActive(exact, nowUtc));
        }
    }

    private async Task AppendAsync(ApprovedAppEntry entry, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(entry.UserSid) || entry.AppName.Length == 0)
        {
            return;
        }

        await _mutex.WaitAsync(cancellationToken);
        try
        {
            var directory = Path.GetDirectoryName(_logFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            await File.AppendAllTextAsync(
                _logFilePath,
                JsonSerializer.Serialize(entry, MonitorStateFile.SerializerOptions) + Environment.NewLine,
                cancellationToken);
            Apply(entry);
        }
        finally
        {
            _mutex.Release();
        }
    }

    private void Replay()
    {
        string[] lines;
        try
        {
            // An unreadable log starts the store empty rather than failing the service.
            lines = File.Exists(_logFilePath) ? File.ReadAllLines(_logFilePath) : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return;
        }

        foreach (var line in lines)
        {
            try
            {
                // A damaged line is skipped; the lines around it still count.
                if (!string.IsNullOrWhiteSpace(line)
                    && JsonSerializer.Deserialize<ApprovedAppEntry>(line, MonitorStateFile.SerializerOptions) is { } entry)
                {
                    Apply(entry);
                }
            }
            catch (JsonException)
            {
            }
        }
    }

    private void Apply(ApprovedAppEntry entry)
    {
        var key = BuildKey(entry.UserSid, entry.AppName, entry.ExecutablePath);
        lock (_byKey)
        {
            if (entry.Action == RevokeAction)
            {
                _byKey.Remove(key);
            }
            else
            {
                _byKey[key] = entry;
            }
        }
    }

    private static bool IsActive(ApprovedAppEntry entry, DateTimeOffset nowUtc)
    {
        return entry.ApprovedUntilUtc is null || entry.ApprovedUntilUtc > nowUtc;
    }

    private static string NormalizePath(string? executablePath)
    {
        return AppPolicy.NormalizeExecutablePath(executablePath ?? string.Empty);
    }

    private static string BuildKey(string userSid, string appName, string executablePath)
    {
        return $"{userSid}|{appName}|{executablePath}";
    }
}

public sealed class ApprovedAppEntry
{
    public string Action { get; set; } = string.Empty;

    public string UserSid { get; set; } = string.Empty;

    public string AppName { get; set; } = string.Empty;

    public string ExecutablePath { get; set; } = string.Empty;

    public DateTimeOffset? ApprovedUntilUtc { get; set; }

    public DateTimeOffset ApprovedAtUtc { get; set; }

    public string UpdatedBySid { get; set; } = string.Empty;
}
