/*
 * Appends one JSON object per line to a daily file named from a prefix and the UTC date. It tries
 * each configured directory in order and stops at the first one that accepts the write. Each line
 * wraps the caller's event, kind and payload with the timestamp, session ID, user name, user SID
 * and process ID. The session ID and SID are resolved once per process and cached. An I/O error on
 * a file is retried with short sleeps before the next directory is tried.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace SolleTor.Keeper.Core;

/// <summary>
/// Append-only JSON Lines event recorder with no external dependencies. Every call is
/// wrapped in a single try/catch and swallows all exceptions (including
/// <see cref="OutOfMemoryException"/>) so the Keeper core keeps running even if the event
/// stream is unavailable. Thread-safe via an internal lock.
/// </summary>
public sealed class JsonlTransactionLog
{
    /// <summary>
    /// With sleeps of min(2 + attempt, 25) ms, a file that stays locked costs about 724 ms before
    /// it is given up: 324 ms for attempts 0 to 23 plus 16 × 25 ms.
    /// </summary>
    private const int MaxAppendAttempts = 40;

    /// <summary>
    /// Static Lazy values are shared by all instances and are looked up on the first write, not at
    /// construction.
    /// </summary>
    private static readonly Lazy<int> CurrentSessionId = new(ResolveSessionId);
    private static readonly Lazy<string> CurrentUserSid = new(ResolveUserSid);

    private readonly string _filePrefix;
    private readonly IReadOnlyList<string> _candidateDirectories;
    private readonly bool _createMissingDirectories;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly object _gate = new();

    public JsonlTransactionLog(
        string filePrefix,
        IEnumerable<string> candidateDirectories,
        bool createMissingDirectories,
        Func<DateTimeOffset>? utcNow = null)
    {
        if (string.IsNullOrWhiteSpace(filePrefix))
        {
            throw new ArgumentException("A file prefix is required.", nameof(filePrefix));
        }

        ArgumentNullException.ThrowIfNull(candidateDirectories);
        // Blank entries are dropped before the emptiness check, so a list holding only blanks
        // still throws; the remaining order is the fallback priority.
        _candidateDirectories = candidateDirectories
            .Where(directory => !string.IsNullOrWhiteSpace(directory))
            .ToArray();
        if (_candidateDirectories.Count == 0)
        {
            throw new ArgumentException(
                "At least one candidate directory is required.",
                nameof(candidateDirectories));
        }

        _filePrefix = filePrefix.Trim();
        _createMissingDirectories = createMissingDirectories;
        // An injected clock fixes both the timestamp field and the file name, which date-dependent
        // tests need.
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public string FilePrefix => _filePrefix;

    public IReadOnlyList<string> CandidateDirectories => _candidateDirectories;

    /// <summary>
    /// The date comes from UtcDateTime with invariant culture, so a timestamp with a non-zero
    /// offset is filed under its UTC day as prefix-yyyyMMdd.jsonl.
    /// </summary>
    public string FileNameFor(DateTimeOffset timestamp) =>
        _filePrefix + "-" + timestamp.UtcDateTime.ToString(
            "yyyyMMdd",
            System.Globalization.CultureInfo.InvariantCulture) + ".jsonl";

    /// <summary>
    /// Appends a single JSON envelope in UTF-8 without BOM to the daily log file.
    /// Returns the full path of the file that accepted the write, or
    /// <c>null</c> when every candidate directory is unavailable. Never fails the caller.
    /// </summary>
    public string? Write(
        string @event,
        string kind,
        IReadOnlyDictionary<string, object?>? payload = null)
    {
        try
        {
            // ToUniversalTime normalizes an injected value carrying an offset, so the serialized
            // timestamp and the file name agree on UTC.
            var now = _utcNow().ToUniversalTime();
            var envelope = new Dictionary<string, object?>
            {
                ["timestamp_utc"] = now,
                ["event"] = @event,
                ["kind"] = kind,
                ["session_id"] = CurrentSessionId.Value,
                ["user_name"] = Environment.UserName,
                ["user_sid"] = CurrentUserSid.Value,
                ["pid"] = Environment.ProcessId,
                ["payload"] = payload ?? new Dictionary<string, object?>()
            };

            // The line is built once, outside the lock, and ends with Environment.NewLine, so the
            // terminator depends on the platform.
            var line = Encoding.UTF8.GetBytes(
                JsonSerializer.Serialize(envelope) + Environment.NewLine);
            // Taking the name from the same now keeps an event written near midnight in the file
            // for its own timestamp's day.
            var fileName = FileNameFor(now);

            // The lock only orders writers within this instance; another writer holding the file
            // shows up as an IOException from the FileShare.Read open below and is retried.
            lock (_gate)
            {
                foreach (var directory in _candidateDirectories)
                {
                    // Directory creation is attempted on every write and its failures are ignored;
                    // a still-missing directory then makes TryAppend return false, and the next
                    // candidate is tried.
                    if (_createMissingDirectories)
                    {
                        TryCreateDirectory(directory);
                    }

                    var candidate = Path.Combine(directory, fileName);
                    if (TryAppend(candidate, line))
                    {
                        // The first successful directory ends the loop, so later candidates are
                        // never touched for this line.
                        return candidate;
                    }
                }
            }
        }
        catch
        {
            // The event stream is diagnostic only; never let it fail the caller.
        }

        return null;
    }

    private static void TryCreateDirectory(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
        }
        catch
        {
        }
    }

    private static bool TryAppend(string path, byte[] bytes)
    {
        for (var attempt = 0; attempt < MaxAppendAttempts; attempt++)
        {
            try
            {
                using var stream = new FileStream(
                    path,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.Read,
                    bufferSize: 4096,
                    FileOptions.None);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
                return true;
            }
            catch (DirectoryNotFoundException)
            {
                // A missing directory is not retried because waiting would not bring it back.
                return false;
            }
            catch (IOException)
            {
                // Sharing violations and other I/O errors are retried with sleeps of 2, 3, 4 ms
                // and so on, capped at 25 ms.
                Thread.Sleep(Math.Min(2 + attempt, 25));
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // After all attempts fail with IOException, false sends Write on to the next directory.
        return false;
    }

    private static int ResolveSessionId()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            return process.SessionId;
        }
        catch
        {
            // -1 records an unknown session when the process query throws.
            return -1;
        }
    }

    private static string ResolveUserSid()
    {
        try
        {
            // The result is an empty string off Windows, when the lookup throws, or when the
            // identity has no user SID.
            if (OperatingSystem.IsWindows())
            {
                using var identity = WindowsIdentity.GetCurrent();
                return identity.User?.Value ?? string.Empty;
            }
        }
        catch
        {
        }

        return string.Empty;
    }
}
