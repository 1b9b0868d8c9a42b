/*
 * Turns registry policy read through an IRegistryStore into the flat key/value data of
 * Microsoft.Extensions.Configuration. Load fills in the monitoring path prefix lists and the
 * companion debug flag. LoadRemoteSync then adds the remote sync settings to the same new
 * dictionary, which replaces Data. Any value a reader returns as null adds no key, so sources
 * added earlier keep their own value for it.
 */
using System;
using System.Collections.Generic;
using SolleTor.Configuration.Abstractions;
using Microsoft.Extensions.Configuration;

namespace SolleTor.Configuration;

public sealed class RegistryConfigurationProvider : ConfigurationProvider
{
    private readonly IRegistryStore _store;

    public RegistryConfigurationProvider(IRegistryStore store) => _store = store;

    /// <summary>Maps the registry's allowed and blocked child execution path prefixes to <c>Monitoring:ChildExecutionAllowedPathPrefixes</c> and <c>Monitoring:ChildExecutionBlockedPathPrefixes</c>, the companion debug commands flag to <c>Monitoring:EnableCompanionDebugCommands</c>, and the remote sync settings to <c>RemoteSync:*</c>.</summary>
    public override void Load()
    {
        // Ignoring case matches how configuration keys are looked up.
        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        AddArray(data, "Monitoring:ChildExecutionAllowedPathPrefixes",
            MonitoringRegistryReader.ReadAllowedPathPrefixes(_store));
        AddArray(data, "Monitoring:ChildExecutionBlockedPathPrefixes",
            MonitoringRegistryReader.ReadBlockedPathPrefixes(_store));
        var companionDebug = MonitoringRegistryReader.ReadCompanionDebugCommandsEnabled(_store);
        // Configuration values are strings, so the flag is written as "true" or "false"; null
        // means unset and adds no key.
        if (companionDebug is not null)
            data["Monitoring:EnableCompanionDebugCommands"] = companionDebug.Value ? "true" : "false";
        LoadRemoteSync(data);
        // Data is replaced only after every read has succeeded, so an exception above leaves the
        // previous values in place.
        Data = data;
    }

    private void LoadRemoteSync(IDictionary<string, string> data)
    {
        var enabled = RemoteSyncRegistryReader.ReadEnabled(_store);
        if (enabled is not null)
            data["RemoteSync:Enabled"] = enabled.Value ? "true" : "false";
        AddScalar(data, "RemoteSync:BaseUrl", RemoteSyncRegistryReader.ReadBaseUrl(_store));
        AddScalar(data, "RemoteSync:EnrollmentCode", RemoteSyncRegistryReader.ReadEnrollmentCode(_store));
        AddScalar(data, "RemoteSync:EnrollmentDeviceName", RemoteSyncRegistryReader.ReadEnrollmentDeviceName(_store));
        var sidsJson = RemoteSyncRegistryReader.ReadEnrollmentChildWindowsSids(_store);
        if (sidsJson is not null)
            AddArray(data, "RemoteSync:EnrollmentChildWindowsSids", sidsJson);
        var nicksJson = RemoteSyncRegistryReader.ReadEnrollmentChildNicknames(_store);
        if (nicksJson is not null)
            AddArray(data, "RemoteSync:EnrollmentChildNicknames", nicksJson);
        var linksJson = RemoteSyncRegistryReader.ReadEnrollmentChildLinks(_store);
        if (linksJson is not null)
            AddArray(data, "RemoteSync:EnrollmentChildLinks", linksJson);
    }

    private static void AddScalar(IDictionary<string, string> data, string configKey, string? value)
    {
        if (value is null) return;
        data[configKey] = value;
    }

    /// <summary>
    /// Lists become indexed child keys: ["a", "b"] under "Key" gives "Key:0" = "a" and "Key:1" =
    /// "b", which binds to an array; an empty list adds nothing.
    /// </summary>
    private static void AddArray(IDictionary<string, string> data, string configKey, IReadOnlyList<string> values)
    {
        for (var i = 0; i < values.Count; i++)
            data[$"{configKey}:{i}"] = values[i];
    }
}
