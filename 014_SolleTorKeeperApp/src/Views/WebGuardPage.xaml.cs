/*
 * Shows the state of the Web Guard browser setup and the child's browser limit, and lets the
 * parent deploy the managed browser policy or restart the app elevated. Render takes one status
 * snapshot from _setup and passes it to the three row-drawing methods. It runs on load, on each
 * session StateChanged event (moved onto the UI thread), and after each deploy. The browser-limit
 * controls are written by Render and also read by their change handlers, so _isRendering is raised
 * while Render pushes configuration into them. That keeps those writes from being sent back to the
 * session as if the user had made them.
 */
using SolleTor.Configuration.Abstractions;
using SolleTor.Keeper.App.Models;
using SolleTor.Keeper.Windows;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System;
using System.Diagnostics;
using System.Linq;

namespace SolleTor.Keeper.App.Views;

public sealed partial class WebGuardPage : Page
{
    /// <summary>
    /// A single setup helper, used for both status reads and policy deployment for the life of the
    /// page.
    /// </summary>
    private readonly WebGuardBrowserSetup _setup = new();
    /// <summary>
    /// True only while RenderBrowserLimit copies configuration into the toggle and checkboxes; the
    /// change handlers return early while it is set.
    /// </summary>
    private bool _isRendering;

    public WebGuardPage()
    {
        InitializeComponent();
        // Subscribing on Loaded rather than in the constructor pairs with the unsubscribe on
        // Unloaded, so a page that leaves the visual tree stops reacting to session events.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Subscribing before the first Render means a change raised just after it is still
            // drawn; if either step throws, the page stays as it is rather than failing the load.
            App.Instance.Session.StateChanged += OnSessionStateChanged;
            Render();
        }
        catch (Exception)
        {
            // Never let the page crash the app.
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        App.Instance.Session.StateChanged -= OnSessionStateChanged;
    }

    private void OnSessionStateChanged(object? sender, EventArgs e)
    {
        // StateChanged may be raised off the UI thread, and controls may only be touched from
        // their own dispatcher, so Render is queued there instead of run directly.
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(Render);
            return;
        }

        Render();
    }

    /// <summary>
    /// Snapshots the Web Guard browser setup and redraws every row against the live controls.
    /// </summary>
    private void Render()
    {
        try
        {
            // One status read feeds every row, so all rows describe the same moment.
            WebGuardBrowserSetupStatus status = _setup.GetStatus();
            RenderBrowsers(status);
            RenderExtensionPolicy(status);
            RenderBrowserLimit(status);

            if (AdminInfoBar is not null)
            {
                // The admin bar is shown whenever the process is not elevated and hidden once it
                // is.
                AdminInfoBar.IsOpen = !status.IsElevated;
            }
        }
        catch (Exception)
        {
            // A missing control or a failed status read must not crash the app.
        }
    }

    private void RenderBrowsers(WebGuardBrowserSetupStatus status)
    {
        if (EdgeStateIcon is not null && EdgeStateText is not null)
        {
            // Presence is a plain yes or no here: present maps to Success, absent to Warning.
            KeeperVisuals.ApplyStatus(EdgeStateIcon, EdgeStateText,
                status.Browsers.EdgePresent ? KeeperStatusTone.Success : KeeperStatusTone.Warning,
                status.Browsers.EdgePresent
                    ? "Microsoft Edge is installed (built into Windows)."
                    : "Microsoft Edge was not found. It normally ships with Windows; repair Windows if it is missing.");
        }

        // A per-user install is a Warning because only a system-wide install is treated as
        // protected; every other kind, including not installed, falls to Neutral.
        if (ChromeStateIcon is not null && ChromeStateText is not null)
        {
            (KeeperStatusTone tone, string text) = status.Browsers.ChromeKind switch
            {
                ChromeInstallKind.SystemWide => (KeeperStatusTone.Success, "Google Chrome is installed system-wide for all users."),
                ChromeInstallKind.PerUserOnly => (KeeperStatusTone.Warning, "Google Chrome is installed only for the current user. Reinstall it system-wide (as administrator) so Web Guard can protect it."),
                _ => (KeeperStatusTone.Neutral, "Google Chrome is not installed. Install it system-wide if you want the child to use Chrome; otherwise Microsoft Edge is enough."),
            };
            KeeperVisuals.ApplyStatus(ChromeStateIcon, ChromeStateText, tone, text);
        }

        // Uses the same install-kind mapping as the row above, with its own messages.
        if (BraveStateIcon is not null && BraveStateText is not null)
        {
            (KeeperStatusTone tone, string text) = status.Browsers.BraveKind switch
            {
                ChromeInstallKind.SystemWide => (KeeperStatusTone.Success, "Brave is installed system-wide for all users."),
                ChromeInstallKind.PerUserOnly => (KeeperStatusTone.Warning, "Brave is installed only for the current user. Reinstall it system-wide (as administrator) so Web Guard can protect it."),
                _ => (KeeperStatusTone.Neutral, "Brave is not installed."),
            };
            KeeperVisuals.ApplyStatus(BraveStateIcon, BraveStateText, tone, text);
        }

        if (GetChromeLink is not null)
        {
            // The link is hidden only when ChromeSystemWide is true, so a per-user install still
            // shows it, in line with the advice to reinstall system-wide.
            GetChromeLink.Visibility = status.Browsers.ChromeSystemWide ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// Drives the four extension-policy rows off the reconciled policy entries,
    /// so each row reflects what is actually applied.
    /// </summary>
    private void RenderExtensionPolicy(WebGuardBrowserSetupStatus status)
    {
        // Every policy row below reads this one reconciled list, so a row turns green only for
        // entries that actually match.
        ManagedBrowserPolicyStatus policy = status.PolicyStatus;

        // Native-messaging host registration — proof the extension can reach SolleTor.
        ApplyPolicyRow(NmhStateIcon, NmhStateText, policy,
            keyPath: @"Software\Google\Chrome\NativeMessagingHosts\com.solletor.webguard",
            valueName: null,
            appliedMessage: "Native-messaging helper is registered for Edge, Chrome & Brave.",
            missingMessage: "Native-messaging helper is not registered yet.");

        // Passing a valueName ties the row to one named value under the shared policy key, so
        // another value under that key cannot mark it applied.
        ApplyPolicyRow(DohStateIcon, DohStateText, policy,
            keyPath: @"Software\Policies\Google\Chrome",
            valueName: "DnsOverHttpsMode",
            appliedMessage: "Secure DNS (DNS-over-HTTPS) is disabled so filtering can't be bypassed.",
            missingMessage: "Secure DNS is not locked off yet.");

        ApplyPolicyRow(DevToolsStateIcon, DevToolsStateText, policy,
            keyPath: @"Software\Policies\Google\Chrome",
            valueName: "DeveloperToolsAvailability",
            appliedMessage: "Developer tools are locked down for the protected extension.",
            missingMessage: "Developer tools are not locked down yet.");

        if (ForceInstallStateIcon is not null && ForceInstallStateText is not null)
        {
            // With no extension id configured the row is a Warning whatever the policy entries
            // say, since there is nothing to force-install.
            if (!status.ForceInstallConfigured)
            {
                KeeperVisuals.ApplyStatus(ForceInstallStateIcon, ForceInstallStateText,
                    KeeperStatusTone.Warning,
                    "Force-install is turned off (no extension id configured). Everything else still applies; set a Web Safety extension id to make the extension un-removable.");
            }
            else
            {
                // Unlike ApplyPolicyRow this ignores the value name: any matching entry under the
                // forcelist key marks the row applied.
                bool forced = policy.Entries.Any(e =>
                    e.Entry.KeyPath == @"Software\Policies\Google\Chrome\ExtensionInstallForcelist" && e.Matches);
                KeeperVisuals.ApplyStatus(ForceInstallStateIcon, ForceInstallStateText,
                    forced ? KeeperStatusTone.Success : KeeperStatusTone.Warning,
                    forced
                        ? "The extension is force-installed and cannot be removed by the child."
                        : "Force-install is configured but not applied yet. Click Deploy below.");
            }
        }

        if (ManifestPathText is not null)
        {
            // The directory is shown in both cases so the parent can see where the manifests were
            // expected.
            ManifestPathText.Text = status.NmhManifestsPresent
                ? $"Native-messaging manifests: {status.ResolvedNmhManifestDir}"
                : $"Native-messaging manifests were not found in {status.ResolvedNmhManifestDir}. Registration will be inert until the Web Guard host is deployed.";
        }
    }

    /// <summary>A row is applied only when its exact key/value is present and matches.</summary>
    private static void ApplyPolicyRow(SymbolIcon? icon, TextBlock? text, ManagedBrowserPolicyStatus policy,
        string keyPath, string? valueName, string appliedMessage, string missingMessage)
    {
        // A missing control skips the row silently.
        if (icon is null || text is null)
        {
            return;
        }

        // Key paths compare exactly, while value names compare ignoring case with null folded to
        // empty; a null valueName, as in the native-messaging row, therefore matches entries whose
        // name is null or empty. An entry that is present but has Matches false still counts as
        // missing.
        bool matched = policy.Entries.Any(e =>
            e.Entry.KeyPath == keyPath
            && string.Equals(e.Entry.ValueName ?? string.Empty, valueName ?? string.Empty, StringComparison.OrdinalIgnoreCase)
            && e.Matches);

        KeeperVisuals.ApplyStatus(icon, text,
            matched ? KeeperStatusTone.Success : KeeperStatusTone.Warning,
            matched ? appliedMessage : missingMessage);
    }

    private void RenderBrowserLimit(WebGuardBrowserSetupStatus status)
    {
        try
        {
            // Setting IsOn and IsChecked below can raise the controls' changed events, which must
            // not write the same values back to the session.
            _isRendering = true; // guard against changed responses during snapshot sync
            KeeperConfigurationState config = App.Instance.Session.Configuration;

            if (BrowserLimitToggle is not null)
            {
                BrowserLimitToggle.IsOn = config.IsChildBrowserLimitEnabled;
            }

            if (AllowChromeBrowserCheckBox is not null)
            {
                // Ids are compared ignoring case, so a stored "Chrome" still checks the box.
                AllowChromeBrowserCheckBox.IsChecked = config.ChildAllowedBrowserIds.Contains("chrome", StringComparer.OrdinalIgnoreCase);
            }

            if (AllowBraveBrowserCheckBox is not null)
            {
                AllowBraveBrowserCheckBox.IsChecked = config.ChildAllowedBrowserIds.Contains("brave", StringComparer.OrdinalIgnoreCase);
            }
        }
        finally
        {
            // Clearing the flag in finally means a throw while reading configuration cannot leave
            // later user edits ignored.
            _isRendering = false;
        }

        // Runs after the flag is cleared; it only changes opacity and IsEnabled, not the checked
        // state, so the change handlers are not triggered.
        UpdateBrowserLimitPanelState();
    }

    private void UpdateBrowserLimitPanelState()
    {
        // A missing toggle counts as off, so the panel is dimmed and the checkboxes are disabled.
        bool enabled = BrowserLimitToggle?.IsOn == true;
        if (AllowedBrowsersPanel is not null)
        {
            AllowedBrowsersPanel.Opacity = enabled ? 1d : 0.55;
        }

        if (AllowChromeBrowserCheckBox is not null)
        {
            AllowChromeBrowserCheckBox.IsEnabled = enabled;
        }

        if (AllowBraveBrowserCheckBox is not null)
        {
            AllowBraveBrowserCheckBox.IsEnabled = enabled;
        }
    }

    private void OnBrowserLimitToggleChanged(object sender, RoutedEventArgs e)
    {
        // Changes made by Render itself, and any change when the toggle is missing, are not passed
        // to the session.
        if (_isRendering || BrowserLimitToggle is null)
        {
            return;
        }

        App.Instance.Session.SetChildBrowserLimitEnabled(BrowserLimitToggle.IsOn);
        // Refreshed here so the checkboxes follow the toggle at once, without waiting for another
        // Render.
        UpdateBrowserLimitPanelState();
    }

    private void OnAllowedBrowserChanged(object sender, RoutedEventArgs e)
    {
        if (_isRendering)
        {
            return;
        }

        // The list is rebuilt from both checkboxes every time rather than edited, so the session
        // always gets the full allowed set; with both unchecked it gets an empty list.
        var allowed = new System.Collections.Generic.List<string>();
        if (AllowChromeBrowserCheckBox?.IsChecked == true)
        {
            allowed.Add("chrome");
        }

        if (AllowBraveBrowserCheckBox?.IsChecked == true)
        {
            allowed.Add("brave");
        }

        App.Instance.Session.SetChildAllowedBrowserIds(allowed);
    }

    private void OnGetChromeClick(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://www.google.com/chrome/");
    }

    private void OnDeployPolicyClick(object sender, RoutedEventArgs e)
    {
        // Runs synchronously on the UI thread, so the page waits until the policy write returns.
        ManagedBrowserPolicyApplyResult result = _setup.ApplyManagedPolicy();

        if (ApplyStatusInfoBar is not null)
        {
            ApplyStatusInfoBar.IsOpen = true;

            if (result.Succeeded)
            {
                ApplyStatusInfoBar.Severity = InfoBarSeverity.Success;
                // Written is the count of settings reported by the apply call, for example "(4
                // setting(s) written)".
                ApplyStatusInfoBar.Message = $"Web Guard browser policy deployed ({result.Written} setting(s) written). Restart any open browsers for it to take effect.";
            }
            else if (result.AdminRequired)
            {
                ApplyStatusInfoBar.Severity = InfoBarSeverity.Warning;
                ApplyStatusInfoBar.Message = "Administrator rights are required. Restart SolleTor Keeper as administrator and try again.";
                // Reopens the admin bar next to the warning.
                if (AdminInfoBar is not null)
                {
                    AdminInfoBar.IsOpen = true;
                }
            }
            else
            {
                ApplyStatusInfoBar.Severity = InfoBarSeverity.Error;
                ApplyStatusInfoBar.Message = $"Could not deploy the browser policy: {result.Error}";
            }
        }

        // Re-rendering takes a fresh status, so the rows show what the deploy actually wrote, and
        // it sets AdminInfoBar from IsElevated again.
        Render();
    }

    private void OnRestartAsAdminClick(object sender, RoutedEventArgs e)
    {
        // MainModule can be null, and then there is no path to relaunch, so the click does
        // nothing.
        string? exePath = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(exePath))
        {
            return;
        }

        try
        {
            // Shell execute with the runas verb asks Windows to start a new elevated copy through
            // a UAC prompt; the app exits only when Process.Start returns without throwing, so a
            // declined prompt leaves this instance running.
            Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true, Verb = "runas" });
            App.Instance.Exit();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // The UAC prompt was declined or there is no interactive desktop.
        }
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // Shell execute hands the URL to the system's default handler instead of starting it
            // as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No default browser or URI handler: nothing useful to do here.
        }
    }
}
