using System.Diagnostics;
using System.Security.Principal;
using System.Text.Json;

namespace SolleTor.Keeper.EM.Core;

/// <summary>
/// Append-friendly decision ledger (JSONL + daily rotation).
/// </summary>
public static class EmTransactionLog {
    public const string KindMrAlert = "mr_alert";
    public const string KindUserAction = "user_action";
    public const string KindUi = "ui";
    public const string KindEm = "em";
    private static readonly object Gate = new();

    /// <summary>
    /// Resolved once per process; -1 marks a session id that could not be read, and an empty SID an
    /// unknown user.
    /// </summary>
    private static readonly int SessionId = ResolveSessionId();
    private static readonly string UserSid = ResolveUserSid();

    public static void Write(string @event, string kind, IReadOnlyDictionary<string, object?>? payload = null) {
        try {
            string line = JsonSerializer.Serialize(new Dictionary<string, object?> {
                ["timestamp_utc"] = DateTimeOffset.UtcNow,
                ["event"] = @event,
                ["kind"] = kind,
                ["session_id"] = SessionId,
                ["user_name"] = Environment.UserName,
                ["user_sid"] = UserSid,
                ["pid"] = Environment.ProcessId,
                ["payload"] = payload ?? new Dictionary<string, object?>()
            }) + Environment.NewLine;

            // The lock serialises writers within this process so lines are not interleaved; other
            // processes are handled by the retry on sharing errors.
            lock (Gate) {
                Append(line);
            }
        } catch {
            // ledger must never break enforcement
        }
    }

    private static void Append(string line) {
        // The file name uses the UTC date, so rotation happens at UTC midnight rather than local
        // midnight.
        string fileName = $"em-transactions-{DateTime.UtcNow:yyyyMMdd}.jsonl";
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(line);

        foreach (string directory in CandidateDirectories()) {
            if (TryAppend(Path.Combine(directory, fileName), bytes)) {
                return;
            }
        }
    }

    /// <summary>
    /// Retries briefly while the file is busy; any other failure moves on to
    /// the next candidate directory.
    /// </summary>
    private static bool TryAppend(string path, byte[] bytes) {
        // Up to 40 attempts with sleeps of 2 ms rising to 25 ms, about 0.7 seconds at most, before
        // trying the next directory.
        for (int attempt = 0; attempt < 40; attempt++) {
            try {
                using FileStream stream = new(
                    path,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.Read,
                    4096,
                    FileOptions.None);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
                return true;
            } catch (DirectoryNotFoundException) {
                // Fall through to the next candidate.
                return false;
            } catch (IOException) {
                // IOException covers a file held by another writer; subclasses caught above return
                // at once instead of retrying.
                Thread.Sleep(Math.Min(2 + attempt, 25));
            } catch (UnauthorizedAccessException) {
                return false;
            } catch (Exception) {
                return false;
            }
        }

        // Every attempt hit IOException, so this directory is given up.
        return false;
    }

    /// <summary>
    /// Tried in order: the shared application data folder, C:\temp, then the
    /// temp folder.
    /// </summary>
    private static IEnumerable<string> CandidateDirectories() {
        string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (!string.IsNullOrEmpty(commonAppData)) {
            // Logs go under the shared data folder in SolleTor\logs\em; the folder must already
            // exist, since a missing directory just moves on.
            yield return Path.Combine(commonAppData, "SolleTor", "logs", KindEm);
        }

        yield return @"C:\temp";
        yield return Path.GetTempPath();
    }

    private static int ResolveSessionId() {
        try {
            return Process.GetCurrentProcess().SessionId;
        } catch {
            return -1;
        }
    }

    private static string ResolveUserSid() {
        try {
            if (OperatingSystem.IsWindows()) {
                using WindowsIdentity identity = WindowsIdentity.GetCurrent();
                return identity.User?.Value ?? string.Empty;
            }
        } catch {
            // best effort
        }

        return string.Empty;
    }
}
