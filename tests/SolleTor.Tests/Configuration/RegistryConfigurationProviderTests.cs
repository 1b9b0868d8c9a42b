using Microsoft.Extensions.Configuration;
using SolleTor.Configuration;
using SolleTor.Configuration.Abstractions;

namespace SolleTor.Tests.Configuration;

/// <summary>In-memory registry for tests (shared by the Configuration tests).</summary>
internal sealed class MemoryRegistryStore : IRegistryStore
{
    public readonly Dictionary<string, object> Values = new(StringComparer.OrdinalIgnoreCase);
    public bool FailWrites { get; set; }

    public MemoryRegistryStore Set(string keyPath, string valueName, object value)
    {
        Values[keyPath + "|" + valueName] = value;
        return this;
    }

    private object? Get(string keyPath, string valueName) => Values.GetValueOrDefault(keyPath + "|" + valueName);
    private void Put(string keyPath, string valueName, object value)
    {
        if (FailWrites) throw new UnauthorizedAccessException("denied");
        Set(keyPath, valueName, value);
    }

    public bool KeyExists(string keyPath) => Values.Keys.Any(k => k.StartsWith(keyPath + "|", StringComparison.OrdinalIgnoreCase));
    public string[] ReadMultiString(string keyPath, string valueName) => Get(keyPath, valueName) switch
    {
        string[] values => values,
        string single => [single],
        _ => null!,
    };
    public string ReadString(string keyPath, string valueName) => (Get(keyPath, valueName) as string)!;
    public int? ReadDword(string keyPath, string valueName) => Get(keyPath, valueName) as int?;
    public void WriteMultiString(string keyPath, string valueName, IReadOnlyList<string> values) => Put(keyPath, valueName, values.ToArray());
    public void WriteString(string keyPath, string valueName, string value) => Put(keyPath, valueName, value);
    public void WriteDword(string keyPath, string valueName, int value) => Put(keyPath, valueName, value);
    public void DeleteValue(string keyPath, string valueName) => Values.Remove(keyPath + "|" + valueName);
}

public sealed class RegistryConfigurationProviderTests
{
    private const string RemoteSync = @"SOFTWARE\SolleTor\RemoteSync";

    [Fact]
    public void RegistryValuesBecomeConfigurationKeysAndOverrideJson()
    {
        var json = Path.GetTempFileName();
        File.WriteAllText(json, """{"RemoteSync":{"BaseUrl":"https://json.example","EnrollmentCode":"json"},"Monitoring":{"EnableCompanionDebugCommands":"true"}}""");
        var store = new MemoryRegistryStore()
            .Set(RemoteSync, "BaseUrl", "https://registry.example")
            .Set(RemoteSync, "EnrollmentCode", "reg")
            .Set(RemoteSync, "Enabled", "1")
            .Set(RemoteSync, "EnrollmentChildWindowsSids", new[] { "S-1-5-21-1", "S-1-5-21-2" })
            .Set(@"SOFTWARE\SolleTor\Monitoring", "ChildExecutionAllowedPathPrefixes", new[] { @"C:\Games" });

        var configuration = new ConfigurationBuilder()
            .AddJsonFile(json)
            .AddInMemoryCollection(new Dictionary<string, string?> { ["RemoteSync:EnrollmentCode"] = "later" })
            .AddSolleTorRegistryOverrides(store)
            .Build();
        File.Delete(json);

        Assert.Equal("https://registry.example", configuration["RemoteSync:BaseUrl"]);
        Assert.Equal("later", configuration["RemoteSync:EnrollmentCode"]); // a source added after JSON still wins
        Assert.Equal("true", configuration["RemoteSync:Enabled"]);
        Assert.Equal("S-1-5-21-2", configuration["RemoteSync:EnrollmentChildWindowsSids:1"]);
        Assert.Equal(@"C:\Games", configuration["Monitoring:ChildExecutionAllowedPathPrefixes:0"]);
        Assert.Equal("true", configuration["Monitoring:EnableCompanionDebugCommands"]); // absent in registry: JSON stands
    }

    [Fact]
    public void LegacyPrefixesAndDwordFlagsAreRead()
    {
        var store = new MemoryRegistryStore()
            .Set(@"SOFTWARE\SolleTor\KeeperRS", "ChildCustomBlockedExecutablePaths", @"C:\Tor")
            .Set(@"SOFTWARE\SolleTor\Monitoring", "EnableCompanionDebugCommands", 0)
            .Set(RemoteSync, "Enabled", "maybe");
        var provider = new RegistryConfigurationProvider(store);
        provider.Load();

        Assert.True(provider.TryGet("Monitoring:ChildExecutionBlockedPathPrefixes:0", out var blocked));
        Assert.Equal(@"C:\Tor", blocked);
        Assert.True(provider.TryGet("Monitoring:EnableCompanionDebugCommands", out var debug));
        Assert.Equal("false", debug);
        Assert.False(provider.TryGet("RemoteSync:Enabled", out _)); // unparseable text adds no key
    }
}
