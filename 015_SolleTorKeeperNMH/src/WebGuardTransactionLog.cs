using System.Text;
using System.Text.Json;

namespace SolleTor.Keeper.NMH;

/// <summary>
/// The bridge's decision ledger: one JSON line per event, in a file per UTC day, written the way
/// the EM app writes its own.
/// </summary>
internal static class WebGuardTransactionLog
{
    private static readonly object Gate = new();

    public static void Write(string @event, string kind, IReadOnlyDictionary<string, object?>? payload)
    {
        try
        {
            string line = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["timestamp_utc"] = DateTimeOffset.UtcNow,
                ["event"] = @event,
                ["kind"] = kind,
                ["pid"] = Environment.ProcessId,
                ["payload"] = payload ?? new Dictionary<string, object?>()
            }) + Environment.NewLine;
            byte[] bytes = Encoding.UTF8.GetBytes(line);
            string fileName = $"nmh-transactions-{DateTime.UtcNow:yyyyMMdd}.jsonl";

            lock (Gate)
            {
                foreach (string directory in CandidateDirectories())
                {
                    try
                    {
                        using var stream = new FileStream(Path.Combine(directory, fileName), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                        stream.Write(bytes, 0, bytes.Length);
                        return;
                    }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                    {
                        // Try the next directory.
                    }
                }
            }
        }
        catch
        {
            // The ledger must never break the bridge.
        }
    }

    /// <summary>
    /// The shared application data folder's SolleTor\logs\nmh (which must already exist), then the
    /// temp folder.
    /// </summary>
    private static IEnumerable<string> CandidateDirectories()
    {
        string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (!string.IsNullOrEmpty(commonAppData))
        {
            yield return Path.Combine(commonAppData, "SolleTor", "logs", "nmh");
        }

        yield return Path.GetTempPath();
    }
}
