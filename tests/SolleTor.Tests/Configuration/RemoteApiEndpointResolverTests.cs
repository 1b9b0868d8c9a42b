using SolleTor.Configuration.Abstractions;

namespace SolleTor.Tests.Configuration;

public sealed class RemoteApiEndpointResolverTests
{
    private const string KeeperRs = @"SOFTWARE\SolleTor\KeeperRS";

    [Fact]
    public void ConfiguredUrlWinsOverLegacyAndReportsStaleLegacy()
    {
        var store = new MemoryRegistryStore().Set(KeeperRs, "RemoteApiBaseUrl", "http://localhost:5000/");

        var resolution = RemoteApiEndpointResolver.Resolve(
            " https://api.configured.example ", RemoteApiEndpointResolver.ReadLegacyEnrolledBaseUrl(store));

        Assert.Equal(new RemoteApiEndpointResolution("https://api.configured.example", RemoteApiEndpointLayer.Configured, true), resolution);
    }

    [Fact]
    public void LegacyValueIsUsedOnlyWhenNotStale()
    {
        Assert.Equal(new RemoteApiEndpointResolution("https://legacy.example", RemoteApiEndpointLayer.LegacyEnrolled, false),
            RemoteApiEndpointResolver.Resolve("  ", "https://legacy.example"));
        Assert.Equal(new RemoteApiEndpointResolution(RemoteApiEndpointResolver.ShippedDefaultBaseUrl, RemoteApiEndpointLayer.ShippedDefault, true),
            RemoteApiEndpointResolver.Resolve(null, "http://192.168.1.20:8080"));
    }

    [Theory]
    [InlineData("http://10.0.0.5/api", true)]
    [InlineData("http://172.31.0.1", true)]
    [InlineData("http://172.32.0.1", false)]
    [InlineData("http://169.254.10.10", true)]
    [InlineData("http://[fe80::1]", true)]
    [InlineData("https://dev.internal.example", false)]
    [InlineData("not a url", false)]
    public void StaleValuesAreLoopbackOrPrivateAddresses(string url, bool stale)
        => Assert.Equal(stale, RemoteApiEndpointResolver.IsStaleLocalDevelopmentBaseUrl(url));

    [Fact]
    public void ClearingBlanksTheLegacyValueAndIgnoresDeniedWrites()
    {
        var store = new MemoryRegistryStore().Set(KeeperRs, "RemoteApiBaseUrl", "http://localhost");
        RemoteApiEndpointResolver.ClearLegacyEnrolledBaseUrl(store);
        Assert.Equal(string.Empty, RemoteApiEndpointResolver.ReadLegacyEnrolledBaseUrl(store));

        store.FailWrites = true;
        RemoteApiEndpointResolver.ClearLegacyEnrolledBaseUrl(store);
    }
}
