/*
 * Writes, reads back and removes remote-sync enrollment values under the RemoteSync registry key
 * through an injected IRegistryStore. ApplyEnrollment validates and normalizes every argument
 * before its first write, so a bad argument leaves the registry untouched. It then writes the
 * values and sets Enabled last. GetStatus reads the values back through RemoteSyncRegistryReader,
 * and the two clear methods undo all or part of an enrollment.
 */
namespace SolleTor.Configuration.Abstractions;

/// <summary>
/// Remote-sync enrollment writer.
/// </summary>
public sealed class RemoteSyncConfigurationFacade
{
    private readonly IRegistryStore _store;

    public RemoteSyncConfigurationFacade(IRegistryStore? store = null)
    {
        // Passing no store falls back to HklmRegistryStore.
        _store = store ?? new HklmRegistryStore();
    }

    public RemoteSyncEnrollmentStatus GetStatus()
    {
        // Missing values become false, empty strings or an empty SID list. The enrollment code
        // itself is exposed only as whether one is present.
        var sidsRaw = RemoteSyncRegistryReader.ReadEnrollmentChildWindowsSids(_store)
                      ?? Array.Empty<string>();

        return new RemoteSyncEnrollmentStatus(
            Enabled: RemoteSyncRegistryReader.ReadEnabled(_store) ?? false,
            BaseUrl: RemoteSyncRegistryReader.ReadBaseUrl(_store) ?? string.Empty,
            DeviceName: RemoteSyncRegistryReader.ReadEnrollmentDeviceName(_store) ?? string.Empty,
            HasPendingEnrollmentCode: !string.IsNullOrWhiteSpace(RemoteSyncRegistryReader.ReadEnrollmentCode(_store)),
            ChildWindowsSids: sidsRaw);
    }

    public void ApplyEnrollment(
        string baseUrl,
        string enrollmentCode,
        string? deviceName,
        IEnumerable<string> childWindowsSids,
        IReadOnlyDictionary<string, string>? childNicknames = null,
        IReadOnlyDictionary<string, string>? childLinks = null)
    {
        var normalizedBaseUrl = Require(baseUrl, "A portal URL is required.");
        var normalizedCode = Require(enrollmentCode, "An enrollment code is required.");
        var normalizedDeviceName = (deviceName ?? string.Empty).Trim();
        // Nicknames and links are keyed by these normalized SIDs, so entries for SIDs outside this
        // list are dropped.
        var normalizedSids = NormalizeSids(childWindowsSids);

        if (normalizedSids.Count == 0)
            throw new ArgumentException("At least one child Windows SID is required.", nameof(childWindowsSids));

        var nicknameEntries = BuildKeyedEntries(normalizedSids, childNicknames);
        var linkEntries = BuildKeyedEntries(normalizedSids, childLinks);

        _store.WriteString("SOFTWARE\\SolleTor\\RemoteSync", "BaseUrl", normalizedBaseUrl);
        _store.WriteString("SOFTWARE\\SolleTor\\RemoteSync", "EnrollmentCode", normalizedCode);
        WriteOptionalString("EnrollmentDeviceName", normalizedDeviceName);
        _store.WriteMultiString("SOFTWARE\\SolleTor\\RemoteSync", "EnrollmentChildWindowsSids", normalizedSids);
        WriteOrClearMultiString("EnrollmentChildNicknames", nicknameEntries);
        WriteOrClearMultiString("EnrollmentChildLinks", linkEntries);
        // Enabled is written only after every other write has returned, so a store failure midway
        // leaves Enabled at its previous value.
        _store.WriteString("SOFTWARE\\SolleTor\\RemoteSync", "Enabled", "true");
    }

    private void WriteOrClearMultiString(string valueName, IReadOnlyList<string> entries)
    {
        // An empty list deletes the value instead of writing an empty one, so entries from an
        // earlier enrollment do not linger.
        if (entries.Count > 0)
        {
            _store.WriteMultiString("SOFTWARE\\SolleTor\\RemoteSync", valueName, entries);
            return;
        }

        _store.DeleteValue("SOFTWARE\\SolleTor\\RemoteSync", valueName);
    }

    public void ClearEnrollment()
    {
        // Enabled is set to "false" rather than deleted, because
        // RemoteSyncRegistryReader.ResolveEnabled treats a missing value as enabled.
        _store.WriteString("SOFTWARE\\SolleTor\\RemoteSync", "Enabled", "false");
        _store.DeleteValue("SOFTWARE\\SolleTor\\RemoteSync", "EnrollmentCode");
        _store.DeleteValue("SOFTWARE\\SolleTor\\RemoteSync", "BaseUrl");
        _store.DeleteValue("SOFTWARE\\SolleTor\\RemoteSync", "EnrollmentDeviceName");
        _store.DeleteValue("SOFTWARE\\SolleTor\\RemoteSync", "EnrollmentChildWindowsSids");
        _store.DeleteValue("SOFTWARE\\SolleTor\\RemoteSync", "EnrollmentChildNicknames");
        _store.DeleteValue("SOFTWARE\\SolleTor\\RemoteSync", "EnrollmentChildLinks");
    }

    /// <summary>
    /// Removes only the code and leaves the rest of the enrollment in place; GetStatus then reports
    /// no pending code.
    /// </summary>
    public void ClearEnrollmentCode()
        => _store.DeleteValue("SOFTWARE\\SolleTor\\RemoteSync", "EnrollmentCode");

    private void WriteOptionalString(string valueName, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            _store.DeleteValue("SOFTWARE\\SolleTor\\RemoteSync", valueName);
            return;
        }

        _store.WriteString("SOFTWARE\\SolleTor\\RemoteSync", valueName, value);
    }

    /// <summary>
    /// Blank SIDs are dropped and the rest are trimmed and de-duplicated case-insensitively,
    /// keeping the first spelling: [" S-1-5-21-7 ", "s-1-5-21-7", ""] becomes ["S-1-5-21-7"].
    /// </summary>
    private static List<string> NormalizeSids(IEnumerable<string> childWindowsSids)
        => childWindowsSids
            .Where(sid => !string.IsNullOrWhiteSpace(sid))
            .Select(sid => sid.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static List<string> BuildKeyedEntries(
        IEnumerable<string> normalizedSids,
        IReadOnlyDictionary<string, string>? valuesBySid)
    {
        var entries = new List<string>();
        if (valuesBySid is null || valuesBySid.Count == 0)
            return entries;

        foreach (var sid in normalizedSids)
        {
            // The lookup uses the caller's dictionary comparer, and a blank value adds nothing.
            // Example: {"S-1-5-21-7": " Desk "} yields "S-1-5-21-7=Desk", the form that
            // ParseChildNicknames reads back.
            if (valuesBySid.TryGetValue(sid, out var value) && !string.IsNullOrWhiteSpace(value))
                entries.Add($"{sid}={value.Trim()}");
        }

        return entries;
    }

    private static string Require(string? value, string message)
    {
        // Null and whitespace-only input both throw with the given message; accepted input comes
        // back trimmed.
        var trimmed = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            throw new ArgumentException(message);

        return trimmed;
    }
}
