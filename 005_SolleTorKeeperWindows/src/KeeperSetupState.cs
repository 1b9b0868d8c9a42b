using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleTor.Keeper.Windows;

/// <summary>
/// Persists setup-wizard progress as one JSON file so the wizard can resume where it stopped.
/// </summary>
public sealed class KeeperSetupStateStore
{
    private readonly string _stateFilePath;

    public KeeperSetupStateStore()
        : this(DefaultStateFilePath)
    {
    }

    public KeeperSetupStateStore(string stateFilePath)
    {
        _stateFilePath = stateFilePath;
    }

    public static string DefaultStateFilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SolleTor",
            "keeper",
            "simple-setup-state.json");

    /// <summary>
    /// Never throws for a missing, unreadable or malformed file. Each case yields a fresh default
    /// state, so a corrupt file restarts the wizard rather than blocking it.
    /// </summary>
    public KeeperSetupState Load()
    {
        try
        {
            if (!File.Exists(_stateFilePath))
            {
                return new KeeperSetupState();
            }

            var json = File.ReadAllText(_stateFilePath);
            // A file holding the JSON literal null deserializes to null, and that is also replaced
            // with a default state.
            return JsonSerializer.Deserialize<KeeperSetupState>(json, _serializerOptions) ?? new KeeperSetupState();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new KeeperSetupState();
        }
    }

    /// <summary>
    /// Unlike Load, this lets IO and access errors reach the caller.
    /// </summary>
    public void Save(KeeperSetupState state)
    {
        var directory = Path.GetDirectoryName(_stateFilePath);
        // GetDirectoryName returns null or empty for a bare file name; creating the directory is
        // skipped then.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(_stateFilePath, JsonSerializer.Serialize(state, _serializerOptions));
    }

    /// <summary>
    /// Enums are written as names, not numbers, so reordering enum members does not change what
    /// stored files mean.
    /// </summary>
    private readonly JsonSerializerOptions _serializerOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
}

public sealed class KeeperSetupState
{
    public int WizardStepIndex { get; set; }

    public KeeperProtectionLevel? SelectedLevel { get; set; }

    public string ParentWindowsUserName { get; set; } = string.Empty;

    public string ParentWindowsSid { get; set; } = string.Empty;

    public List<string> ApprovedAdminSids { get; set; } = new();

    public List<string> RemovedAdminSids { get; set; } = new();

    public List<KeeperSetupChildIntent> Children { get; set; } = new();

    public string ApprovedTimeZoneId { get; set; } = string.Empty;

    public bool PendingChildSync { get; set; }

    /// <summary>
    /// Stage keys compare case-sensitively, so the same stage name must be spelled identically when
    /// writing and querying.
    /// </summary>
    public Dictionary<string, KeeperSetupStageRecord> Stages { get; set; } = new(StringComparer.Ordinal);

    public DateTimeOffset? CompletedAtUtc { get; set; }

    /// <summary>The wizard page to resume at, by name (for example "welcome" or "admins").</summary>
    public string WizardStep { get; set; } = string.Empty;

    /// <summary>The SID of the account that confirmed it is the parent's own administrator account.</summary>
    public string ConfirmedSelfAdminSid { get; set; } = string.Empty;

    /// <summary>The cross-user hand-off to the parent's account, when setup recorded one.</summary>
    public KeeperParentHandoffState? ParentHandoff { get; set; }

    /// <summary>
    /// A stage that is recorded but failed counts as incomplete, the same as one never recorded.
    /// </summary>
    public bool IsStageComplete(string stage) =>
        Stages.TryGetValue(stage, out var record) && record.Succeeded;
}

public sealed class KeeperSetupStageRecord
{
    public DateTimeOffset AtUtc { get; init; } = DateTimeOffset.UtcNow;

    public bool Succeeded { get; init; }

    public string Message { get; init; } = string.Empty;
}
