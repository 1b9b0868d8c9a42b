namespace SolleTor.Configuration.Abstractions;

/// <summary>Inputs for <see cref="ManagedBrowserPolicyPlan.Build(ManagedBrowserPolicyInputs)"/>.</summary>
public sealed record ManagedBrowserPolicyInputs(
    string ChromiumManifestPath,
    string FirefoxManifestPath,
    string ChromeExtensionId,
    string EdgeExtensionId,
    string ExtensionUpdateUrl,
    bool IncludeFirefox,
    string? ChromeCloudEnrollmentToken = null,
    string? BraveExtensionId = null);
