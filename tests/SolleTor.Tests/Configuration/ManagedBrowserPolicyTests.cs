using SolleTor.Configuration.Abstractions;

namespace SolleTor.Tests.Configuration;

public sealed class ManagedBrowserPolicyTests
{
    private const string KeeperRs = @"SOFTWARE\SolleTor\KeeperRS";

    [Fact]
    public void WebGuardInputsBecomePerBrowserPolicyEntries()
    {
        var store = new MemoryRegistryStore()
            .Set(KeeperRs, "WebGuardExtensionId", " abcdef ")
            .Set(KeeperRs, "WebGuardNmhManifestDir", "/opt/gone")
            .Set(KeeperRs, "ChromeCloudEnrollmentToken", " token ");
        var source = new WebGuardManagedPolicySource(store, "/opt/solletor/app/", directoryExists: dir => dir == "/opt/solletor/nativehost");

        var plan = source.BuildPlan();

        Assert.Equal("/opt/solletor/nativehost/com.solletor.webguard.chromium.json",
            plan.Single(e => e.KeyPath == ManagedBrowserPolicyPlan.EdgeNmhKey).Value);
        Assert.Equal("abcdef;https://clients2.google.com/service/update2/crx",
            plan.Single(e => e.KeyPath == ManagedBrowserPolicyPlan.BraveForcelistKey).Value);
        Assert.Equal("abcdef;https://solletor.com/webguard/update.xml",
            plan.Single(e => e.KeyPath == ManagedBrowserPolicyPlan.EdgeForcelistKey).Value);
        Assert.Equal("token", plan.Single(e => e.ValueName == ManagedBrowserPolicyPlan.ChromeCloudEnrollmentTokenValueName).Value);
        Assert.All(ManagedBrowserPolicyPlan.WebGuardBrowsers, b => Assert.True(ManagedBrowserPolicyPlan.HasWebGuardEntries(plan, b)));
        Assert.Equal("brave", ManagedBrowserPolicyPlan.BrowserOf(plan.Single(e => e.KeyPath == ManagedBrowserPolicyPlan.BraveForcelistKey)));
        Assert.Equal("firefox", ManagedBrowserPolicyPlan.BrowserOf(plan.First(e => e.KeyPath == ManagedBrowserPolicyPlan.FirefoxDohKey)));

        if (!OperatingSystem.IsWindows())
        {
            Assert.Same(ManagedBrowserPolicyApplyResult.NotWindows, source.ApplyManagedPolicy());
            Assert.Equal(3, store.Values.Count);
        }
    }

    [Fact]
    public void OptionalEntriesAreLeftOutWhenTheirInputsAreBlank()
    {
        var plan = ManagedBrowserPolicyPlan.Build(new ManagedBrowserPolicyInputs(
            "c.json", "f.json", " ", "edge-id", "", IncludeFirefox: false, ChromeCloudEnrollmentToken: "   "));

        Assert.DoesNotContain(plan, e => e.KeyPath.StartsWith(@"Software\Mozilla", StringComparison.Ordinal));
        Assert.DoesNotContain(plan, e => e.ValueName?.StartsWith("CloudManagement", StringComparison.Ordinal) == true);
        var browsers = ManagedBrowserPolicyPlan.WebGuardBrowsers.Where(b => ManagedBrowserPolicyPlan.HasWebGuardEntries(plan, b));
        Assert.Equal(["edge"], browsers.Select(b => b.Browser));
    }

    [Fact]
    public void ReadBackReportsMissingAndDriftedEntries()
    {
        var plan = ManagedBrowserPolicyPlan.Build(new ManagedBrowserPolicyInputs("c.json", "f.json", "id", "id", "", false));
        var store = new MemoryRegistryStore();
        foreach (var entry in plan)
            store.Set(entry.KeyPath, entry.ValueName ?? string.Empty,
                entry.Kind == ManagedPolicyValueKind.Dword ? int.Parse(entry.Value) : entry.Value.ToUpperInvariant());
        store.Set(ManagedBrowserPolicyPlan.ChromePolicyKey, "DeveloperToolsAvailability", 0);
        store.DeleteValue(ManagedBrowserPolicyPlan.EdgePolicyKey, "InPrivateModeAvailability");

        var status = new ManagedBrowserPolicyWriter(store).Read(plan);

        Assert.True(status.AnyApplied);
        Assert.False(status.AllApplied);
        Assert.Equal(["DeveloperToolsAvailability", "InPrivateModeAvailability"], status.Drifted.Select(d => d.Entry.ValueName));
        Assert.False(status.Drifted[1].Present);
    }
}
