/*
 * Reads the RemoteSync enrollment values from the registry store and turns their stored text into
 * typed results. Flags accept either a string or a DWORD form, and keyed multi-string entries are
 * parsed into a case-insensitive map keyed by SID.
 */
namespace SolleTor.Configuration.Abstractions;

/// <summary>
/// Reads remote-sync enrollment from the <c>RemoteSync</c> policy key.
/// </summary>
public static class RemoteSyncRegistryReader
{
    public static bool? ReadEnabled(IRegistryStore store)
        => ReadBoolean(store, "Enabled");

    /// <summary>
    /// A missing or unparseable Enabled value counts as enabled; only an explicit false disables.
    /// </summary>
    public static bool ResolveEnabled(IRegistryStore store)
        => ReadEnabled(store) != false;

    public static string? ReadBaseUrl(IRegistryStore store)
        => ReadString(store, "BaseUrl");

    public static string? ReadEnrollmentCode(IRegistryStore store)
        => ReadString(store, "EnrollmentCode");

    public static string? ReadEnrollmentDeviceName(IRegistryStore store)
        => ReadString(store, "EnrollmentDeviceName");

    public static string[]? ReadEnrollmentChildWindowsSids(IRegistryStore store)
        => store.ReadMultiString("SOFTWARE\\SolleTor\\RemoteSync", "EnrollmentChildWindowsSids");

    /// <summary><c>{sid}={nickname}</c> entries.</summary>
    public static string[]? ReadEnrollmentChildNicknames(IRegistryStore store)
        => store.ReadMultiString("SOFTWARE\\SolleTor\\RemoteSync", "EnrollmentChildNicknames");

    /// <summary><c>{sid}={link}</c> entries.</summary>
    public static string[]? ReadEnrollmentChildLinks(IRegistryStore store)
        => store.ReadMultiString("SOFTWARE\\SolleTor\\RemoteSync", "EnrollmentChildLinks");

    public static IReadOnlyDictionary<string, string> ParseChildNicknames(IEnumerable<string?>? entries)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (entries is null)
            return map;

        foreach (var entry in entries)
        {
            if (string.IsNullOrWhiteSpace(entry))
                continue;

            // The entry is split at the first '='. An entry with no '=' or one that starts with
            // '=' is skipped, and "S-1=Desk=2" yields the name "Desk=2".
            var index = entry.IndexOf('=');
            if (index <= 0)
                continue;

            var sid = entry[..index].Trim();
            var name = entry[(index + 1)..].Trim();
            if (sid.Length == 0 || name.Length == 0)
                continue;

            // TryAdd keeps the first entry for a SID, comparing SIDs case-insensitively.
            map.TryAdd(sid, name);
        }

        return map;
    }

    private static string? ReadString(IRegistryStore store, string valueName)
        => store.ReadString("SOFTWARE\\SolleTor\\RemoteSync", valueName);

    private static bool? ReadBoolean(IRegistryStore store, string valueName)
    {
        var text = store.ReadString("SOFTWARE\\SolleTor\\RemoteSync", valueName);
        // A string value takes precedence. "true" and "false" in any case parse directly, and "1"
        // and "0" are also accepted. Any other text gives null without consulting a DWORD.
        if (text is not null)
        {
            var trimmed = text.Trim();
            if (bool.TryParse(trimmed, out var flag))
                return flag;
            return trimmed switch
            {
                "1" => true,
                "0" => false,
                _   => null,
            };
        }

        var dword = store.ReadDword("SOFTWARE\\SolleTor\\RemoteSync", valueName);
        // This is reached only when no string value exists. Any nonzero DWORD means true, so 2
        // gives true.
        if (dword.HasValue)
            return dword.Value != 0;

        return null;
    }
}
