using SolleTor.Keeper.Core;

namespace SolleTor.Keeper.NMH;

/// <summary>
/// The bridge's decision ledger: one JSON line per event in nmh-transactions-YYYYMMDD.jsonl (UTC day),
/// under the shared application data folder's SolleTor\logs\nmh when it exists, else in the temp folder.
/// </summary>
internal static class WebGuardTransactionLog
{
    private static readonly JsonlTransactionLog Log = new("nmh-transactions", CandidateDirectories(), createMissingDirectories: false);

    public static void Write(string @event, string kind, IReadOnlyDictionary<string, object?>? payload) => Log.Write(@event, kind, payload);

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
