using System.Security.Principal;
using SolleTor.Configuration.Abstractions;

namespace SolleTor.Keeper.Windows;

/// <summary>
/// A read-only snapshot of everything the installer (Settings) surfaces about browser guard.
/// The policy delivery itself is delegated to SolleTor.Configuration.Abstractions.
/// </summary>
/// <param name="Browsers">Installed browsers and per-browser extension kind.</param>
/// <param name="ChromeDownloadUrl">
/// The download landing page for Chrome, surfaced in the UI.
/// </param>
/// <param name="ResolvedNmhManifestDir">
/// The native-messaging manifest dir the brokers actually resolve.
/// </param>
/// <param name="NmhManifestsPresent">
/// True when the Chromium native-messaging manifest exists in <see cref="ResolvedNmhManifestDir"/>.
/// </param>
/// <param name="ExtensionId">
/// Chromium extension ID used by native messaging. Empty when unknown.
/// </param>
/// <param name="ForceInstallConfigured">
/// True when the extension ID is known.
/// </param>
/// <param name="PolicyStatus">
/// Live audit of the managed browser policy.
/// </param>
/// <param name="BrowserLimitEnabled">
/// Child browser-limit switch.
/// </param>
/// <param name="ChromeAllowedAsBrowser">
/// True when Chrome appears in the child-allowed browser ID list.
/// </param>
/// <param name="IsElevated"><c>true</c> when this process has administrator rights.</param>
public sealed record WebGuardBrowserSetupStatus(
    BrowserPresence Browsers,
    string ChromeDownloadUrl,
    string ResolvedNmhManifestDir,
    bool NmhManifestsPresent,
    string ExtensionId,
    bool ForceInstallConfigured,
    ManagedBrowserPolicyStatus PolicyStatus,
    bool BrowserLimitEnabled,
    bool ChromeAllowedAsBrowser,
    bool IsElevated)
{
    /// <summary><c>true</c> when every managed policy entry is applied.</summary>
    public bool PolicyFullyApplied => PolicyStatus.AllApplied;

    /// <summary><c>true</c> when Chrome is installed for a single user only.</summary>
    public bool ChromeNeedsSystemInstall => Browsers.ChromeKind == ChromeInstallKind.PerUserOnly;
}

/// <summary>
/// Facade for the installer's WebGuard browser-setup step. The actual policy delivery is
/// delegated to <see cref="ManagedBrowserPolicyWriter"/> — this class only detects installed
/// browsers, resolves the native-messaging manifest dir, and assembles the inputs.
/// </summary>
public sealed class WebGuardBrowserSetup : IManagedBrowserPolicySource
{
    private readonly IRegistryStore _registry;
    private readonly ManagedBrowserPolicyWriter _writer;

    public bool IncludeFirefox { get; init; } = true;

    /// <summary>
    /// Wire a registry store and writer explicitly (tests), or fall through to the HKLM store
    /// and a default writer over it (the installer path).
    /// </summary>
    public WebGuardBrowserSetup(ManagedBrowserPolicyWriter? writer = null, IRegistryStore? registry = null)
    {
        // Without an injected store the HKLM store is used, so writes go to machine-wide policy
        // and need administrator rights.
        _registry = registry ?? new HklmRegistryStore();
        // The default writer shares the same store, so GetStatus reads back exactly what
        // ApplyManagedPolicy writes.
        _writer = writer ?? new ManagedBrowserPolicyWriter(_registry);
    }

    /// <summary>
    /// A new source is built on every access, so a change to IncludeFirefox after construction is
    /// seen by the next call. The fourth argument is passed as null.
    /// </summary>
    private WebGuardManagedPolicySource Source =>
        new(_registry, AppContext.BaseDirectory, IncludeFirefox, null, _writer);

    /// <summary>
    /// Resolves where the brokers look for native-messaging manifests.
    /// </summary>
    public string ResolveNmhManifestDir()
        => Source.ResolveNmhManifestDir();

    /// <summary>
    /// Builds the managed-browser policy inputs.
    /// </summary>
    public ManagedBrowserPolicyInputs BuildInputs()
        => Source.BuildInputs();

    /// <summary>Snapshot for the WebGuard UI section: detection + live manifest/policy state.</summary>
    public WebGuardBrowserSetupStatus GetStatus()
    {
        // The plan is built from the same inputs that are reported below, so the policy audit and
        // the reported extension ID always agree.
        var inputs = BuildInputs();
        var plan = ManagedBrowserPolicyPlan.Build(inputs);
        var policy = _writer.Read(plan);

        var resolvedNmhDir = ResolveNmhManifestDir();
        // Only the Chromium manifest is checked; its absence in the resolved dir makes
        // NmhManifestsPresent false even when the directory itself exists.
        var nmhPresent = File.Exists(Path.Combine(resolvedNmhDir, "com.solletor.webguard.chromium.json"));

        bool childBrowserLimit = false;
        bool chromeAllowed = false;
        // Off Windows both child-limit flags stay false instead of reading companion
        // configuration.
        if (OperatingSystem.IsWindows())
        {
            childBrowserLimit = CompanionConfiguration.IsChildBrowserLimitEnabled();
            // Browser IDs compare case-insensitively, so "Chrome" and "chrome" both count as
            // allowed.
            chromeAllowed = CompanionConfiguration.GetChildAllowedBrowserIds()
                .Contains("chrome", StringComparer.OrdinalIgnoreCase);
        }

        return new WebGuardBrowserSetupStatus(
            Browsers: BrowserPresenceDetector.Detect(),
            ChromeDownloadUrl: "https://www.google.com/chrome/",
            ResolvedNmhManifestDir: resolvedNmhDir,
            NmhManifestsPresent: nmhPresent,
            ExtensionId: inputs.ChromeExtensionId ?? "",
            ForceInstallConfigured: !string.IsNullOrWhiteSpace(inputs.ChromeExtensionId),
            PolicyStatus: policy,
            BrowserLimitEnabled: childBrowserLimit,
            ChromeAllowedAsBrowser: chromeAllowed,
            IsElevated: IsProcessElevated());
    }

    public IReadOnlyList<ManagedPolicyEntry> BuildPlan()
        => Source.BuildPlan();

    public ManagedBrowserPolicyStatus ReadPolicy(IReadOnlyList<ManagedPolicyEntry> plan)
        => Source.ReadPolicy(plan);

    public ManagedBrowserPolicyApplyResult ApplyManagedPolicy(
        IReadOnlyList<ManagedPolicyEntry>? entries = null)
        => Source.ApplyManagedPolicy(entries);

    /// <summary><c>true</c> when the current process has administrator rights.</summary>
    public static bool IsProcessElevated()
    {
        // Anywhere but Windows the answer is false without querying the token.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var id = WindowsIdentity.GetCurrent();
            // This checks the current token, so under UAC a non-elevated process run by an
            // administrator reports false.
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }
}
