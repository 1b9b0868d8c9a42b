/*
 * Keeps account mutation records in one JSON array file, written indented and with enum kinds as
 * names. Every change reads the whole list, edits it in memory and rewrites the whole file through
 * Save. Nothing is cached between calls.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleTor.Keeper.Windows;

public sealed class KeeperAccountMutationRecord
{
    public KeeperAccountMutationKind Kind { get; init; }
    public string TargetUserName { get; init; } = string.Empty;
    public string TargetSid { get; init; } = string.Empty;
    /// <summary>
    /// Set when the object is built. A deserialized record keeps the stored time if the JSON has
    /// one.
    /// </summary>
    public DateTimeOffset AtUtc { get; init; } = DateTimeOffset.UtcNow;
    public string Details { get; init; } = string.Empty;
}

public sealed class KeeperAccountMutationJournal
{
    private readonly string _journalFilePath;
    private readonly JsonSerializerOptions _serializerOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public KeeperAccountMutationJournal()
        : this(DefaultJournalFilePath)
    {
    }

    public KeeperAccountMutationJournal(string journalFilePath)
    {
        _journalFilePath = journalFilePath;
    }

    public static string DefaultJournalFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SolleTor",
        "keeper",
        "account-mutations.json");

    public IReadOnlyList<KeeperAccountMutationRecord> Load()
    {
        try
        {
            if (!File.Exists(_journalFilePath))
            {
                return [];
            }

            return JsonSerializer.Deserialize<List<KeeperAccountMutationRecord>>(File.ReadAllText(_journalFilePath), _serializerOptions)
                   ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    public void Append(KeeperAccountMutationRecord record)
    {
        var records = LoadForUpdate();
        records.Add(record);
        Save(records);
    }

    /// <summary>
    /// Unlike Load, this treats only malformed JSON as an empty list, and I/O or access errors
    /// propagate so Append stops before writing. With malformed JSON, the next Save writes a list
    /// holding only the new record.
    /// </summary>
    private List<KeeperAccountMutationRecord> LoadForUpdate()
    {
        if (!File.Exists(_journalFilePath))
        {
            return [];
        }

        var json = File.ReadAllText(_journalFilePath);
        try
        {
            return JsonSerializer.Deserialize<List<KeeperAccountMutationRecord>>(json, _serializerOptions) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    public void RemoveForTarget(string targetSid)
    {
        // SIDs match ignoring case. The file is rewritten even when nothing matched, and is
        // created with an empty array if absent.
        var records = Load().Where(record => !string.Equals(record.TargetSid, targetSid, StringComparison.OrdinalIgnoreCase)).ToList();
        Save(records);
    }

    private void Save(List<KeeperAccountMutationRecord> records)
    {
        var directory = Path.GetDirectoryName(_journalFilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(_journalFilePath, JsonSerializer.Serialize(records, _serializerOptions));
    }
}
