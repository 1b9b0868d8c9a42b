/*
 * Drives a ten-step setup wizard page. The wizard pairs the PC with a parent account, reviews
 * local Windows accounts, manages the Windows Family Safety service, picks an approved timezone,
 * and installs or starts a main and a companion background service. Most work goes through the
 * shared App.Instance.Session: handlers queue repair actions or change configuration, the session
 * raises StateChanged and RepairProgressChanged, and Render rebuilds the panels from the session's
 * current report. Three flag-and-text pairs track pairing, Family Safety and service-setup work,
 * so inline progress can replace the full loading overlay. Elevation is checked on every render;
 * without it the page shows a restart prompt.
 */
using SolleTor.Keeper.App.Models;
using SolleTor.Keeper.Contracts;
using System.Security.Principal;
using SolleTor.Keeper.App.Services;
using SolleTor.Keeper.Windows;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SolleTor.Keeper.App.Views;

public sealed partial class OnboardingPage : Page
{
    /// <summary>
    /// Must equal the length of the pages array in ShowWizardStep. Indexes are clamped to 0 through
    /// WizardStepCount - 1, so 10 gives steps 0 to 9, and on step 9 the Next button leaves the
    /// wizard.
    /// </summary>
    private const int WizardStepCount = 10;
    /// <summary>
    /// Fallback service names for BuildKeeperServiceSetupActions. They become the action Target
    /// when the snapshot reports a blank ServiceName, for example for a service that is not
    /// installed yet.
    /// </summary>
    private const string ProductServiceName = "SolleTor.Keeper.MR";
    private const string CompanionServiceName = "SolleTor.Keeper.RS";

    /// <summary>
    /// Shared remote client from the App instance. Pairing, the child roster and child-link
    /// resolution all use this one object, so its parent-session state is seen by each of those
    /// calls.
    /// </summary>
    private readonly KeeperRemoteClient _remoteClient = App.Instance.RemoteClient;
    /// <summary>
    /// Set after the first roster fetch attempt, whether it succeeded or threw, so the roster is
    /// requested at most once per page instance.
    /// </summary>
    private bool _childRosterLoaded;
    /// <summary>
    /// Raised while ChildAccountList.ItemsSource is being assigned. OnChildWatchedClick checks it
    /// and skips writing watched accounts to the session while it is set.
    /// </summary>
    private bool _isRendering;
    private bool _parentAccountInputsInitialized;
    /// <summary>
    /// Rows for local accounts that can be marked as watched children. Each full Render replaces
    /// the list with new rows built from the report and the session's saved roles and nicknames.
    /// </summary>
    private List<KeeperAccountViewModel> _childAccounts = new();
    /// <summary>
    /// Child summaries from the parent account, filled by EnsureChildRosterLoadedAsync and copied
    /// into the list given to the child-link resolver during activation. Empty until that fetch
    /// succeeds.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<KeeperRemoteChildSummary> _accountChildren = System.Array.Empty<KeeperRemoteChildSummary>();
    private readonly IReadOnlyList<KeeperTimeZoneOption> _timeZoneOptions = KeeperTimeZoneOptions.Load();
    /// <summary>
    /// Cancels the pairing poll loop. It is replaced on each pairing attempt and cancelled by the
    /// cancel button and on unload.
    /// </summary>
    private CancellationTokenSource? _pairingCts;
    private string _currentUserShortName = string.Empty;
    /// <summary>
    /// Built-in Administrator from the latest report, or null when the report has none. The
    /// password and disable handlers return early on null.
    /// </summary>
    private LocalUserAccount? _builtInAdministratorAccount;
    private bool _currentUserIsAdministrator;
    /// <summary>
    /// Each running flag hides its action panel and shows a progress ring while true. Its text is
    /// the fallback message used when the session supplies no refresh or repair text. The flags are
    /// cleared in finally blocks, so a failed operation still restores the buttons.
    /// </summary>
    private bool _isRunningParentAccountAction;
    private string _parentAccountProgressText = string.Empty;
    private bool _isRunningFamilySafetyServiceAction;
    private string _familySafetyServiceProgressText = string.Empty;
    private bool _isRunningKeeperSetupActions;
    private string _keeperSetupProgressText = string.Empty;
    /// <summary>
    /// Current wizard page, kept in range by ShowWizardStep.
    /// </summary>
    private int _wizardStepIndex;

    public OnboardingPage()
    {
        InitializeComponent();
        // Options are bound before any render, so SelectSetupTimeZone can find and select a
        // matching option object.
        if (SetupApprovedTimeZoneComboBox is not null)
        {
            SetupApprovedTimeZoneComboBox.ItemsSource = _timeZoneOptions;
        }

        // Fills the device name once, and only when the box is empty, preferring the saved device
        // name over the machine name.
        InitializeParentAccountInputs();
        // Restores the saved step without writing it back. ShowWizardStep also calls Render, which
        // runs here before the page is loaded, using whatever report the session already holds.
        ShowWizardStep(App.Instance.Session.SetupGuideStepIndex, persistStep: false);
        // Session events are subscribed in OnLoaded and removed in OnUnloaded, so a page that is
        // loaded again does not handle each event twice.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Relaunches this executable with the runas verb, which asks Windows for elevation through a
    /// UAC prompt. The current instance exits only after the new process has started.
    /// </summary>
    private void OnRestartAsAdminClick(object sender, RoutedEventArgs e)
    {
        // MainModule can be null. With no usable path the click does nothing.
        var exePath = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(exePath))
        {
            return;
        }

        // Declining the UAC prompt raises Win32Exception. It is swallowed, so the current
        // non-elevated instance keeps running unchanged.
        try
        {
            Process.Start(new ProcessStartInfo(exePath)
            {
                UseShellExecute = true,
                Verb = "runas"
            });
            App.Instance.Exit();
        }
        catch (Win32Exception)
        {
        }
    }

    /// <summary>
    /// Runs once, after the text boxes exist. The flag stops later calls from overwriting what the
    /// user typed.
    /// </summary>
    private void InitializeParentAccountInputs()
    {
        if (_parentAccountInputsInitialized || SetupPairingCodeTextBox is null)
        {
            return;
        }

        if (SetupDeviceNameTextBox is not null && string.IsNullOrWhiteSpace(SetupDeviceNameTextBox.Text))
        {
            // FirstNonEmpty takes the saved device name unless it is blank; for example, a blank
            // saved name gives Environment.MachineName.
            var settings = KeeperRemoteClient.LoadSettings();
            SetupDeviceNameTextBox.Text = FirstNonEmpty(settings.DeviceName, Environment.MachineName);
        }

        _parentAccountInputsInitialized = true;
        UpdateParentAccountUI();
    }

    /// <summary>
    /// Validates the code and claims it with the remote client. It then polls every two seconds
    /// until the parent approves, the code expires or the token is cancelled. The finally block
    /// always returns the form to its idle state.
    /// </summary>
    private async void OnSetupParentAccountClick(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while a pairing attempt is already showing progress.
        if (_isRunningParentAccountAction)
        {
            return;
        }

        var code = SetupPairingCodeTextBox?.Text ?? string.Empty;
        // Only surrounding whitespace and hyphens are removed. " 123-456 " becomes "123456" and
        // passes, while "123 456" keeps its inner space and fails the digit check below.
        string cleanCode = code.Trim().Replace("-", "");

        if (cleanCode.Length != 6 || !cleanCode.All(c => char.IsDigit(c)))
        {
            ShowParentAccountStatus(
                InfoBarSeverity.Warning,
                "Pairing code needed",
                "Enter the 6-digit numeric pairing code generated in the SolleTor web portal or parent mobile app.");
            return;
        }

        var deviceName = SetupDeviceNameTextBox?.Text?.Trim();
        // A blank device name falls back to the machine name, the same default
        // InitializeParentAccountInputs shows.
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            deviceName = Environment.MachineName;
        }

        // Cancels and replaces any earlier token, so only the newest attempt keeps polling.
        _pairingCts?.Cancel();
        _pairingCts?.Dispose();
        _pairingCts = new CancellationTokenSource();
        var token = _pairingCts.Token;

        BeginParentAccountProgress("Connecting to SolleTor...");
        // Yields so the progress panel set by BeginParentAccountProgress can draw before the
        // network call starts.
        await Task.Yield();

        try
        {
            var claimResult = await _remoteClient.ClaimPairingAsync(
                cleanCode,
                deviceName,
                cancellationToken: token);

            // Changes only the progress text; the running flag stays set from
            // BeginParentAccountProgress.
            _parentAccountProgressText = "Waiting for parent approval on the web portal or parent app...";
            UpdateParentAccountUI();

            while (!token.IsCancellationRequested)
            {
                // Waits before each poll, so the first status check comes two seconds after the
                // claim. Cancellation during the wait throws OperationCanceledException, which
                // ends the loop through the filtered catch.
                await Task.Delay(2000, token);

                // Polls with the ClaimToken returned by the claim, not with the pairing code.
                var status = await _remoteClient.PollPairingStatusAsync(
                    claimResult.ClaimToken,
                    deviceName,
                    cancellationToken: token);

                if (status.IsApproved)
                {
                    ShowParentAccountStatus(
                        InfoBarSeverity.Success,
                        "PC paired",
                        "This PC has been paired with your parent account. Continue setup to configure child accounts.");
                    break;
                }

                if (status.IsExpired)
                {
                    ShowParentAccountStatus(
                        InfoBarSeverity.Warning,
                        "Pairing code expired",
                        "This pairing code has expired. Generate a new 6-digit code on the web portal or parent app.");
                    break;
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The filter limits this branch to cancellation of this attempt's own token. Any other
            // exception goes to the generic handler, which shows its message as the error text.
            ShowParentAccountStatus(InfoBarSeverity.Informational, "Pairing cancelled", "Pairing was cancelled.");
        }
        catch (Exception ex)
        {
            ShowParentAccountStatus(InfoBarSeverity.Error, "Pairing failed", ex.Message);
        }
        finally
        {
            // Runs on success, expiry, cancellation and failure alike. UpdateParentAccountUI may
            // then replace the status with the paired message when the saved settings count as
            // configured.
            _isRunningParentAccountAction = false;
            _parentAccountProgressText = string.Empty;
            UpdateParentAccountUI();
        }
    }

    /// <summary>
    /// Cancels the poll and restores the form at once, instead of waiting for the loop's finally
    /// block to run.
    /// </summary>
    private void OnCancelPairingClick(object sender, RoutedEventArgs e)
    {
        _pairingCts?.Cancel();
        _isRunningParentAccountAction = false;
        _parentAccountProgressText = string.Empty;
        UpdateParentAccountUI();
    }

    private void BeginParentAccountProgress(string text)
    {
        _isRunningParentAccountAction = true;
        _parentAccountProgressText = text;
        UpdateParentAccountUI();
    }

    /// <summary>
    /// Treats the PC as paired when saved settings hold a device id or a parent email, together
    /// with an API base URL. For example, a device id with a blank API URL counts as not paired.
    /// </summary>
    private bool IsParentAccountConfigured()
    {
        var settings = KeeperRemoteClient.LoadSettings();
        return (!string.IsNullOrWhiteSpace(settings.DeviceId) || !string.IsNullOrWhiteSpace(settings.ParentEmail))
               && !string.IsNullOrWhiteSpace(settings.ApiBaseUrl);
    }

    /// <summary>
    /// Switches between the pairing form and the progress panel, and locks the wizard Next button
    /// while pairing runs. Returns early until all four progress controls exist.
    /// </summary>
    private void UpdateParentAccountUI()
    {
        if (SetupParentAccountFormPanel is null || SetupParentAccountProgressPanel is null ||
            SetupParentAccountProgressRing is null || SetupParentAccountProgressText is null)
        {
            return;
        }

        SetupParentAccountFormPanel.Visibility = _isRunningParentAccountAction ? Visibility.Collapsed : Visibility.Visible;
        SetupParentAccountProgressPanel.Visibility = _isRunningParentAccountAction ? Visibility.Visible : Visibility.Collapsed;
        SetupParentAccountProgressRing.IsActive = _isRunningParentAccountAction;
        SetupParentAccountProgressText.Text = _isRunningParentAccountAction
            ? FirstNonEmpty(_parentAccountProgressText, "Checking pairing status...")
            : string.Empty;

        SetParentAccountControlsEnabled(!_isRunningParentAccountAction);
        if (WizardNextButton is not null)
        {
            WizardNextButton.IsEnabled = !_isRunningParentAccountAction;
        }

        // When idle and paired, the success message is shown only if the bar is closed or already
        // shows success, so a warning or error from the last attempt stays visible. Settings are
        // reloaded on each call, and this method runs on every Render.
        if (!_isRunningParentAccountAction && IsParentAccountConfigured())
        {
            if (SetupParentAccountStatusInfoBar?.IsOpen != true || SetupParentAccountStatusInfoBar.Severity == InfoBarSeverity.Success)
            {
                var settings = KeeperRemoteClient.LoadSettings();
                var pairedMessage = !string.IsNullOrWhiteSpace(settings.ParentEmail)
                    ? $"Paired with parent account ({settings.ParentEmail}). Continue setup to configure this PC."
                    : "This PC is paired with your parent account. Continue setup to configure this PC.";
                ShowParentAccountStatus(
                    InfoBarSeverity.Success,
                    "PC paired",
                    pairedMessage);
            }
        }
    }

    /// <summary>
    /// Each control is checked separately, because any of them may be absent.
    /// </summary>
    private void SetParentAccountControlsEnabled(bool enabled)
    {
        if (SetupPairingCodeTextBox is not null)
        {
            SetupPairingCodeTextBox.IsEnabled = enabled;
        }

        if (SetupDeviceNameTextBox is not null)
        {
            SetupDeviceNameTextBox.IsEnabled = enabled;
        }

        if (SetupParentAccountButton is not null)
        {
            SetupParentAccountButton.IsEnabled = enabled;
        }
    }

    private static string GetParentAccountApiBaseUrl() =>
        KeeperRemoteClient.LoadSettings().ApiBaseUrl;

    /// <summary>
    /// Overwrites severity, title and message on each call and reopens the bar, so a later call
    /// replaces an earlier status.
    /// </summary>
    private void ShowParentAccountStatus(InfoBarSeverity severity, string title, string message)
    {
        if (SetupParentAccountStatusInfoBar is null)
        {
            return;
        }

        SetupParentAccountStatusInfoBar.Severity = severity;
        SetupParentAccountStatusInfoBar.Title = title;
        SetupParentAccountStatusInfoBar.Message = message;
        SetupParentAccountStatusInfoBar.IsOpen = true;
    }

    /// <summary>
    /// Subscribes one handler to both session events, then decides what to draw. Without elevation
    /// it renders the restart prompt at once; when elevated it first refreshes the session if no
    /// report exists yet.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        App.Instance.Session.StateChanged += OnSessionStateChanged;
        App.Instance.Session.RepairProgressChanged += OnSessionStateChanged;
        // Only an elevated process asks the session to protect the current user as the parent
        // account.
        if (IsCurrentProcessElevated())
        {
            App.Instance.Session.EnsureProtectedParentAccount(GetCurrentUserShortName());
        }

        if (!IsCurrentProcessElevated())
        {
            Render();
            return;
        }

        if (App.Instance.Session.CurrentReport is null)
        {
            // Renders after the awaited refresh, so the page shows the new report even if no state
            // event arrives.
            await App.Instance.Session.RefreshAsync();
            Render();
        }
        else
        {
            Render();
        }
    }

    /// <summary>
    /// Reverses OnLoaded: stops any pairing poll and removes both session handlers.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _pairingCts?.Cancel();
        _pairingCts?.Dispose();
        _pairingCts = null;
        App.Instance.Session.StateChanged -= OnSessionStateChanged;
        App.Instance.Session.RepairProgressChanged -= OnSessionStateChanged;
    }

    /// <summary>
    /// Session events can be raised off the UI thread. In that case rendering is posted to this
    /// page's dispatcher queue instead of touching controls directly.
    /// </summary>
    private void OnSessionStateChanged(object? sender, EventArgs e)
    {
        if (!DispatcherQueue.HasThreadAccess)
        {
            QueueRender();
            return;
        }

        Render();
    }

    private void QueueRender()
    {
        // TryEnqueue returns false when the item cannot be queued. The result is discarded, so
        // that render is dropped.
        _ = DispatcherQueue.TryEnqueue(Render);
    }

    /// <summary>
    /// Rebuilds the page from the session, in a fixed order. First the pairing UI is updated, then
    /// elevation is checked. During a refresh, the method chooses between inline progress and the
    /// full overlay. Only when no refresh is running does it fill the account, child and Family
    /// Safety sections.
    /// </summary>
    private void Render()
    {
        var session = App.Instance.Session;
        var report = session.CurrentReport;
        UpdateParentAccountUI();

        if (!IsCurrentProcessElevated())
        {
            RenderElevationPrompt();
            return;
        }

        // While a service-setup or Family Safety operation runs, a refresh keeps the wizard
        // visible and sends the session's refresh text to that operation's inline progress. Other
        // refreshes cover the wizard with the loading overlay.
        if (session.IsRefreshing)
        {
            if (_isRunningKeeperSetupActions)
            {
                LoadingOverlay!.Visibility = Visibility.Collapsed;
                WizardPages!.Visibility = Visibility.Visible;
                NavigationGrid!.Visibility = Visibility.Visible;
                SetKeeperSetupProgress(string.IsNullOrWhiteSpace(session.RefreshProgressText)
                    ? "Reviewing updated service state..."
                    : session.RefreshProgressText);
                UpdateActivationProgressUI();
                return;
            }

            if (_isRunningFamilySafetyServiceAction)
            {
                LoadingOverlay!.Visibility = Visibility.Collapsed;
                WizardPages!.Visibility = Visibility.Visible;
                NavigationGrid!.Visibility = Visibility.Visible;
                SetFamilySafetyServiceProgress(string.IsNullOrWhiteSpace(session.RefreshProgressText)
                    ? "Reviewing updated service state..."
                    : session.RefreshProgressText);
                UpdateFamilySafetyServiceProgressUI();
                return;
            }

            LoadingOverlay!.Visibility = Visibility.Visible;
            WizardPages!.Visibility = Visibility.Collapsed;
            NavigationGrid!.Visibility = Visibility.Collapsed;
            LoadingProgressBar!.Value = session.RefreshProgressValue;
            LoadingProgressText!.Text = session.RefreshProgressText;
            // Rounds the session value for display; for example, 42.6 becomes "43%".
            LoadingProgressPercentText!.Text = $"{Math.Round(session.RefreshProgressValue):0}%";
            return;
        }

        LoadingOverlay!.Visibility = Visibility.Collapsed;
        WizardPages!.Visibility = Visibility.Visible;
        NavigationGrid!.Visibility = Visibility.Visible;

        UpdateTimeSafeguardUI();
        UpdateActivationUI();
        UpdateActivationProgressUI();

        var user = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(user);
        var isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
        // Cached for the child filter and the built-in Administrator checks below. The short name
        // is the part after the last backslash.
        _currentUserShortName = GetCurrentUserShortName();

        var identityName = user.Name;
        if (ParentAccountText is not null) ParentAccountText.Text = string.IsNullOrWhiteSpace(identityName) ? "Unknown User" : identityName;

        if (ParentAdminWarningBar is not null) ParentAdminWarningBar.IsOpen = !isAdmin;
        if (ParentAdminSuccessBar is not null) ParentAdminSuccessBar.IsOpen = isAdmin;

        // Without a report, only the identity, timezone and activation sections are current; the
        // account, child and service panels keep their last content.
        if (report is null)
        {
            return;
        }

        // Both fields must be set before UpdateBuiltInAdministratorUI, which reads them.
        _currentUserIsAdministrator = IsCurrentUserAdministrator(report.Snapshot.Accounts, _currentUserShortName);
        _builtInAdministratorAccount = report.Snapshot.Accounts.LocalUsers.FirstOrDefault(IsBuiltInAdministratorAccount);
        UpdateBuiltInAdministratorUI();

        // Child candidates are enabled, non-built-in local users other than the signed-in user. A
        // row is watched when the session already gives that user the WatchedChild role. Its
        // nickname is the session's saved nickname for the SID, or else the user name.
        _childAccounts = report.Snapshot.Accounts.LocalUsers
            .Where(u =>
                u.IsEnabled &&
                !u.IsBuiltIn &&
                !MatchesUserName(u.UserName, _currentUserShortName))
            .Select(u => new KeeperAccountViewModel
            {
                UserName = u.UserName,
                DisplayName = u.DisplayName ?? string.Empty,
                Sid = u.Sid ?? string.Empty,
                IsAdministrator = u.IsAdministrator,
                IsWatched = session.GetAccountRole(u.UserName, u.Sid) == KeeperAccountRole.WatchedChild,
                Nickname = ResolveInitialNickname(session, u.Sid, u.UserName)
            })
            .ToList();

        try
        {
            // Set only around the ItemsSource assignment; the finally clears it even if binding
            // throws.
            _isRendering = true;
            if (ChildAccountList is not null) ChildAccountList.ItemsSource = _childAccounts;
        }
        finally
        {
            _isRendering = false;
        }

        UpdateChildAccountUI();

        var familyService = report.Snapshot.FamilySafety.ParentalControlsService;
        if (FamilySafetyServiceText is not null)
        {
            FamilySafetyServiceText.Text = !familyService.IsInstalled
                ? "Status: Not installed"
                : $"Status: {familyService.Status ?? "Unknown"} ({familyService.StartMode ?? "Unknown"} startup)";
        }

        // Only the status "Running", ignoring case, counts. Any other status, or null, opens the
        // warning bar.
        var isFamilyRunning = string.Equals(familyService.Status, "Running", StringComparison.OrdinalIgnoreCase);
        if (FamilySafetyWarningBar is not null) FamilySafetyWarningBar.IsOpen = !isFamilyRunning;
        if (FamilySafetySuccessBar is not null) FamilySafetySuccessBar.IsOpen = isFamilyRunning;

        // The service buttons stay disabled while the session applies any repair, not only Family
        // Safety ones.
        if (StartServiceBtn is not null) StartServiceBtn.IsEnabled = !session.IsApplyingRepair;
        if (StopServiceBtn is not null) StopServiceBtn.IsEnabled = !session.IsApplyingRepair;

        UpdateFamilySafetyServiceProgressUI();
    }

    /// <summary>
    /// Shown when the process is not elevated. It names the signed-in identity, opens the admin
    /// warning, and puts each section that needs an elevated review into a neutral, disabled or
    /// hidden state. No section shows review results or offers actions there.
    /// </summary>
    private void RenderElevationPrompt()
    {
        LoadingOverlay!.Visibility = Visibility.Collapsed;
        WizardPages!.Visibility = Visibility.Visible;
        NavigationGrid!.Visibility = Visibility.Visible;

        var user = WindowsIdentity.GetCurrent();
        if (ParentAccountText is not null)
        {
            ParentAccountText.Text = string.IsNullOrWhiteSpace(user.Name) ? "Unknown User" : user.Name;
        }

        if (ParentAdminWarningBar is not null)
        {
            ParentAdminWarningBar.IsOpen = true;
        }

        if (ParentAdminSuccessBar is not null)
        {
            ParentAdminSuccessBar.IsOpen = false;
        }

        ApplyReadinessStatus(
            BuiltInAdminActiveIcon,
            BuiltInAdminActiveText,
            BuiltInAdminActiveDetailText,
            KeeperStatusTone.Neutral,
            "Status unavailable",
            "Restart as Administrator to check whether the built-in Administrator account is inactive.");
        ApplyReadinessStatus(
            BuiltInAdminPasswordIcon,
            BuiltInAdminPasswordText,
            BuiltInAdminPasswordDetailText,
            KeeperStatusTone.Neutral,
            "Password: not confirmed",
            "Restart as Administrator to check whether Windows accepts a blank password. Keeper cannot confirm password strength.");

        if (DisableBuiltInAdminButton is not null)
        {
            DisableBuiltInAdminButton.IsEnabled = false;
        }

        if (SetBuiltInAdminPasswordButton is not null)
        {
            SetBuiltInAdminPasswordButton.IsEnabled = false;
        }

        if (ChildAccountList is not null)
        {
            ChildAccountList.ItemsSource = null;
        }

        if (ChildAdminWarningBar is not null)
        {
            ChildAdminWarningBar.IsOpen = false;
        }

        if (ChildAdminSuccessBar is not null)
        {
            ChildAdminSuccessBar.IsOpen = false;
        }

        if (FamilySafetyServiceText is not null)
        {
            FamilySafetyServiceText.Text = "Restart as Administrator to review the optional Windows Family Safety service.";
        }

        if (FamilySafetyWarningBar is not null)
        {
            FamilySafetyWarningBar.IsOpen = false;
        }

        if (FamilySafetySuccessBar is not null)
        {
            FamilySafetySuccessBar.IsOpen = false;
        }

        if (StartServiceBtn is not null)
        {
            StartServiceBtn.IsEnabled = false;
        }

        if (StopServiceBtn is not null)
        {
            StopServiceBtn.IsEnabled = false;
        }

        if (FamilySafetyServiceActionPanel is not null)
        {
            FamilySafetyServiceActionPanel.Visibility = Visibility.Visible;
        }

        if (FamilySafetyServiceProgressPanel is not null)
        {
            FamilySafetyServiceProgressPanel.Visibility = Visibility.Collapsed;
        }

        if (FamilySafetyServiceProgressRing is not null)
        {
            FamilySafetyServiceProgressRing.IsActive = false;
        }

        // The timezone section still updates, because it reads the session configuration rather
        // than the report.
        UpdateTimeSafeguardUI();
        if (ActivateInstructionText is not null)
        {
            ActivateInstructionText.Text = "Restart as Administrator to enable SolleTor Keeper safeguards.";
        }
        if (ActivateButton is not null)
        {
            ActivateButton.Visibility = Visibility.Collapsed;
        }
        if (SetupKeeperServicesButton is not null)
        {
            SetupKeeperServicesButton.Visibility = Visibility.Collapsed;
        }
        if (ActivationProgressPanel is not null)
        {
            ActivationProgressPanel.Visibility = Visibility.Collapsed;
        }
        if (ActivationProgressRing is not null)
        {
            ActivationProgressRing.IsActive = false;
        }
        if (ActivationWarningInfoBar is not null)
        {
            ActivationWarningInfoBar.IsOpen = false;
        }
        if (ActivationSuccessInfoBar is not null)
        {
            ActivationSuccessInfoBar.IsOpen = false;
        }
    }

    /// <summary>
    /// Fills the built-in Administrator status from the cached account. A missing account disables
    /// both buttons. A found account enables the password button. The disable button is enabled
    /// only for an active account, when the current user is an administrator and is not that
    /// account.
    /// </summary>
    private void UpdateBuiltInAdministratorUI()
    {
        if (_builtInAdministratorAccount is null)
        {
            ApplyReadinessStatus(
                BuiltInAdminActiveIcon,
                BuiltInAdminActiveText,
                BuiltInAdminActiveDetailText,
                KeeperStatusTone.Error,
                "Status unavailable",
                "The built-in Administrator account was not found in this Windows account review.");
            ApplyReadinessStatus(
                BuiltInAdminPasswordIcon,
                BuiltInAdminPasswordText,
                BuiltInAdminPasswordDetailText,
                KeeperStatusTone.Neutral,
                "Password: not confirmed",
                "Keeper cannot check the password because Windows did not return the built-in Administrator account.");

            if (DisableBuiltInAdminButton is not null)
            {
                DisableBuiltInAdminButton.IsEnabled = false;
            }

            if (SetBuiltInAdminPasswordButton is not null)
            {
                SetBuiltInAdminPasswordButton.IsEnabled = false;
            }

            return;
        }

        var account = _builtInAdministratorAccount;
        var isCurrentUser = MatchesUserName(account.UserName, _currentUserShortName);
        // Detail messages are checked in order: an inactive account comes first, then being signed
        // in as that account, then whether the current user is an administrator. For example, an
        // active account while another administrator is signed in gives the third message.
        var detail = !account.IsEnabled
            ? "Recommended. Keep using a named parent administrator account for setup and maintenance."
            : isCurrentUser
                ? "You are signed in as the built-in Administrator. Use another parent administrator account before making it inactive."
                : _currentUserIsAdministrator
                    ? "This account should usually stay inactive. Your current administrator account can make it inactive."
                    : "Use a named parent administrator account before making the built-in Administrator inactive.";

        ApplyReadinessStatus(
            BuiltInAdminActiveIcon,
            BuiltInAdminActiveText,
            BuiltInAdminActiveDetailText,
            account.IsEnabled ? KeeperStatusTone.Warning : KeeperStatusTone.Success,
            account.IsEnabled ? "Active" : "Inactive",
            detail);

        if (DisableBuiltInAdminButton is not null)
        {
            DisableBuiltInAdminButton.IsEnabled = account.IsEnabled && _currentUserIsAdministrator && !isCurrentUser;
        }

        if (SetBuiltInAdminPasswordButton is not null)
        {
            SetBuiltInAdminPasswordButton.IsEnabled = true;
        }

        UpdateBuiltInAdministratorPasswordUI(account);
    }

    private void UpdateBuiltInAdministratorPasswordUI(LocalUserAccount account)
    {
        var (tone, text, detail) = GetBuiltInAdministratorPasswordReadiness(account);
        ApplyReadinessStatus(BuiltInAdminPasswordIcon, BuiltInAdminPasswordText, BuiltInAdminPasswordDetailText, tone, text, detail);
    }

    /// <summary>
    /// Checks the nullable flags in a fixed order. An accepted blank password wins over a
    /// password-not-required flag, and a rejected blank password comes next. When both flags give
    /// no answer, the last-set time, if any, is the only detail. Every branch returns Warning or
    /// "not confirmed", never a confirmed strength.
    /// </summary>
    private static (KeeperStatusTone Tone, string Text, string Detail) GetBuiltInAdministratorPasswordReadiness(LocalUserAccount account)
    {
        if (account.HasBlankPassword is true)
        {
            return (
                KeeperStatusTone.Warning,
                "Password: blank password accepted",
                "Set a strong password, even if this account remains inactive.");
        }

        if (account.PasswordRequired is false)
        {
            return (
                KeeperStatusTone.Warning,
                "Password: requirement off",
                "Windows reports that this account does not require a password. Set a strong password for backup readiness.");
        }

        if (account.HasBlankPassword is false)
        {
            // PasswordLastSetUtc is converted to local time and shown in the general short format
            // "g".
            var lastSet = account.PasswordLastSetUtc is { } lastSetValue
                ? $"Blank password was rejected. Last password set: {lastSetValue.LocalDateTime:g}. Keeper cannot confirm password strength."
                : "Blank password was rejected. Keeper cannot confirm password strength.";
            return (KeeperStatusTone.Neutral, "Password: not confirmed", lastSet);
        }

        var detail = account.PasswordLastSetUtc is { } lastSetTime
            ? $"Windows reports a password was last set {lastSetTime.LocalDateTime:g}. Keeper cannot confirm password strength."
            : "Windows did not provide enough information to confirm password strength. Set a strong password for this account.";

        return (
            KeeperStatusTone.Neutral,
            "Password: not confirmed",
            detail);
    }

    /// <summary>
    /// Needs all three controls. If any is missing nothing changes, so the icon and both texts stay
    /// in step.
    /// </summary>
    private static void ApplyReadinessStatus(
        SymbolIcon? icon,
        TextBlock? textBlock,
        TextBlock? detailTextBlock,
        KeeperStatusTone tone,
        string text,
        string detail)
    {
        if (icon is null || textBlock is null || detailTextBlock is null)
        {
            return;
        }

        KeeperVisuals.ApplyStatus(icon, textBlock, tone, text);
        detailTextBlock.Text = detail;
    }

    /// <summary>
    /// Copies the checkbox state into its row. Unless a render is assigning the list, it then
    /// passes every watched row's user name, SID and nickname to the session. Finally it updates
    /// the admin bars.
    /// </summary>
    private void OnChildWatchedClick(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox checkBox && checkBox.DataContext is KeeperAccountViewModel row)
        {
            row.IsWatched = checkBox.IsChecked == true;
        }

        if (!_isRendering)
        {
            App.Instance.Session.SetWatchedChildAccounts(_childAccounts
                .Where(a => a.IsWatched)
                .Select(a => (a.UserName, a.Sid, a.Nickname)));
        }
        UpdateChildAccountUI();
    }

    private async void OnAddChildAccountHelpClick(object sender, RoutedEventArgs e)
    {
        await KeeperDialogService.OfferAddChildAccountHelpAsync(XamlRoot);
    }

    /// <summary>
    /// With no watched rows, both bars close. Otherwise the warning opens when any watched row is
    /// an administrator, and the success bar opens when none is.
    /// </summary>
    private void UpdateChildAccountUI()
    {
        if (ChildAdminWarningBar is null || ChildAdminSuccessBar is null)
        {
            return;
        }

        var watchedAccounts = _childAccounts.Where(u => u.IsWatched).ToList();
        if (watchedAccounts.Count > 0)
        {
            var hasWarnings = watchedAccounts.Any(u => u.IsAdministrator);
            ChildAdminWarningBar.IsOpen = hasWarnings;
            ChildAdminSuccessBar.IsOpen = !hasWarnings;
        }
        else
        {
            ChildAdminWarningBar.IsOpen = false;
            ChildAdminSuccessBar.IsOpen = false;
        }
    }

    /// <summary>
    /// Queues one remove-from-Administrators repair for each watched administrator row, awaiting
    /// each, so the repairs run one after another in list order.
    /// </summary>
    private async void OnRemoveChildAdminClick(object sender, RoutedEventArgs e)
    {
        var watchedAccounts = _childAccounts.Where(u => u.IsWatched && u.IsAdministrator).ToList();
        foreach (var account in watchedAccounts)
        {
            var action = new RepairActionDefinition
            {
                ActionKey = "remove-account-from-administrators",
                Target = account.UserName,
                Title = "Remove administrator rights",
                CanExecuteLocally = true
            };

            await App.Instance.Session.ExecuteRepairAsync(action);
        }
    }

    /// <summary>
    /// Repeats the checks that decide whether the button is enabled, each with its own message, and
    /// asks for confirmation before running the disable repair.
    /// </summary>
    private async void OnDisableBuiltInAdminClick(object sender, RoutedEventArgs e)
    {
        if (_builtInAdministratorAccount is null)
        {
            return;
        }

        if (!_currentUserIsAdministrator)
        {
            await ShowOnboardingMessageAsync(
                "Parent administrator needed",
                "Use a named parent administrator account before making the built-in Administrator inactive.");
            return;
        }

        if (MatchesUserName(_builtInAdministratorAccount.UserName, _currentUserShortName))
        {
            await ShowOnboardingMessageAsync(
                "Use another parent account first",
                "You are signed in as the built-in Administrator. Create or use another parent administrator account before making this account inactive.");
            return;
        }

        var action = new RepairActionDefinition
        {
            ActionKey = "disable-local-account",
            Target = _builtInAdministratorAccount.UserName,
            Title = "Make built-in Administrator inactive",
            CanExecuteLocally = true
        };

        var confirmed = await ConfirmOnboardingActionAsync(
            action,
            $"Make '{action.Target}' inactive? Your current account must keep administrator access for future setup and maintenance.",
            "Make inactive");
        if (!confirmed)
        {
            return;
        }

        await App.Instance.Session.ExecuteRepairAsync(action);
    }

    /// <summary>
    /// A null or empty password from the prompt leaves the account unchanged, and a null result
    /// from the session shows no dialog.
    /// </summary>
    private async void OnSetBuiltInAdminPasswordClick(object sender, RoutedEventArgs e)
    {
        if (_builtInAdministratorAccount is null)
        {
            return;
        }

        var password = await KeeperDialogService.PromptForLocalAccountPasswordAsync(XamlRoot, _builtInAdministratorAccount.UserName);
        if (string.IsNullOrEmpty(password))
        {
            return;
        }

        var result = await App.Instance.Session.SetLocalAccountPasswordAsync(_builtInAdministratorAccount.UserName, password);
        if (result is not null)
        {
            await ShowOnboardingActionResultAsync(result);
        }
    }

    /// <summary>
    /// Runs two repairs in order: it sets WpcMonSvc to automatic startup without a refresh, then
    /// starts it with the default refresh. If the startup repair fails, the page refreshes once
    /// itself and skips starting the service.
    /// </summary>
    private async void OnStartServiceClick(object sender, RoutedEventArgs e)
    {
        var session = App.Instance.Session;
        BeginFamilySafetyServiceProgress("Preparing to turn on Windows Family Safety service...");
        await Task.Yield();

        try
        {
            var startupAction = new RepairActionDefinition
            {
                ActionKey = "set-service-automatic",
                Target = "WpcMonSvc",
                Title = "Turn on Windows Family Safety service startup",
                CanExecuteLocally = true
            };

            SetFamilySafetyServiceProgress($"{startupAction.Title}...");
            await session.ExecuteRepairAsync(startupAction, refreshAfter: false);

            // The first repair skipped its refresh, so after a failure an explicit refresh is
            // needed to show the real service state.
            if (session.LastRepairResult is { Succeeded: false })
            {
                SetFamilySafetyServiceProgress("Reviewing updated service state...");
                await session.RefreshAsync();
                return;
            }

            var startAction = new RepairActionDefinition
            {
                ActionKey = "start-service",
                Target = "WpcMonSvc",
                Title = "Turn on Windows Family Safety service",
                CanExecuteLocally = true
            };

            SetFamilySafetyServiceProgress($"{startAction.Title}...");
            await session.ExecuteRepairAsync(startAction);
        }
        finally
        {
            // Clears the running flag on every exit path, including the early return and
            // exceptions, so the action buttons come back.
            _isRunningFamilySafetyServiceAction = false;
            _familySafetyServiceProgressText = string.Empty;
            UpdateFamilySafetyServiceProgressUI();
        }
    }

    /// <summary>
    /// Works like the start handler in reverse order. It stops the service first, then sets startup
    /// to disabled, again refreshing only after the last step or after a failed first step.
    /// </summary>
    private async void OnStopServiceClick(object sender, RoutedEventArgs e)
    {
        var session = App.Instance.Session;
        BeginFamilySafetyServiceProgress("Preparing to turn off Windows Family Safety service...");
        await Task.Yield();

        try
        {
            var stopAction = new RepairActionDefinition
            {
                ActionKey = "stop-service",
                Target = "WpcMonSvc",
                Title = "Turn off Windows Family Safety service",
                CanExecuteLocally = true
            };

            SetFamilySafetyServiceProgress($"{stopAction.Title}...");
            await session.ExecuteRepairAsync(stopAction, refreshAfter: false);

            if (session.LastRepairResult is { Succeeded: false })
            {
                SetFamilySafetyServiceProgress("Reviewing updated service state...");
                await session.RefreshAsync();
                return;
            }

            var startupAction = new RepairActionDefinition
            {
                ActionKey = "set-service-disabled",
                Target = "WpcMonSvc",
                Title = "Keep Windows Family Safety service off",
                CanExecuteLocally = true
            };

            SetFamilySafetyServiceProgress($"{startupAction.Title}...");
            await session.ExecuteRepairAsync(startupAction);
        }
        finally
        {
            _isRunningFamilySafetyServiceAction = false;
            _familySafetyServiceProgressText = string.Empty;
            UpdateFamilySafetyServiceProgressUI();
        }
    }

    /// <summary>
    /// Saves the chosen timezone as approved and turns on the time safeguard. An empty selection
    /// changes nothing.
    /// </summary>
    private void OnUpdateSelectedTimeZoneClick(object sender, RoutedEventArgs e)
    {
        var selectedTimeZoneId = GetSelectedSetupTimeZoneId();
        if (string.IsNullOrWhiteSpace(selectedTimeZoneId))
        {
            return;
        }

        App.Instance.Session.SetApprovedTimeZoneId(selectedTimeZoneId);
        App.Instance.Session.SetSystemTimeSafeguardEnabled(true);
        UpdateTimeSafeguardUI();
    }

    /// <summary>
    /// Disables the activate button, resolves child links and ends the parent session. It then
    /// activates the session with the watched rows and, when the report shows the services need
    /// work, runs the setup actions. A failure while resolving links or ending the session skips
    /// activation, and UpdateActivationUI re-enables the button.
    /// </summary>
    private async void OnActivateClick(object sender, RoutedEventArgs e)
    {
        var session = App.Instance.Session;
        if (ActivateButton is not null)
        {
            ActivateButton.IsEnabled = false;
        }

        var selectedTimeZoneId = string.Empty;
        // A timezone is passed only when none is approved yet; otherwise an empty id is passed.
        if (string.IsNullOrWhiteSpace(session.Configuration.ApprovedTimeZoneId))
        {
            selectedTimeZoneId = GetSelectedSetupTimeZoneId();
        }

        var selectedChildren = _childAccounts.Where(u => u.IsWatched).ToList();
        var user = WindowsIdentity.GetCurrent();
        var currentUserShortName = GetCurrentUserShortName();

        IReadOnlyDictionary<string, string>? childIdsBySid;
        try
        {
            childIdsBySid = await ResolveChildLinksAsync(selectedChildren);
            // The parent session is ended only after the links are resolved, because
            // ResolveChildLinksAsync returns null when there is no parent session.
            await _remoteClient.EndParentSessionAsync();
        }
        catch (Exception ex)
        {
            UpdateActivationUI();
            await ShowOnboardingMessageAsync("Activation failed", ex.Message);
            return;
        }

        // childIdsBySid is null when no parent session existed. Otherwise it maps SIDs to child
        // ids and may be empty.
        session.ActivateSolleTorKeeper(
            selectedChildren.Select(account => (account.UserName, account.Sid, account.Nickname)),
            currentUserShortName,
            selectedTimeZoneId,
            childIdsBySid: childIdsBySid);

        // When no setup action is needed, or there is no report, only the activation UI is
        // redrawn.
        if (session.CurrentReport is not null)
        {
            var actions = BuildKeeperServiceSetupActions(
                session.CurrentReport.Snapshot.MonitorService,
                session.CurrentReport.Snapshot.FamilySafety.CompanionService);
            if (actions.Count > 0)
            {
                SetKeeperSetupProgress("Preparing SolleTor Keeper services...");
                await ExecuteSetupActionsWithSingleRefreshAsync(actions);
                return;
            }
        }

        UpdateActivationUI();
    }

    /// <summary>
    /// Ignores clicks when there is no report or a repair is running. It then recomputes the needed
    /// actions from the current snapshot instead of relying on what was drawn with the button.
    /// </summary>
    private async void OnSetupKeeperServicesClick(object sender, RoutedEventArgs e)
    {
        var session = App.Instance.Session;
        if (session.CurrentReport is null || session.IsApplyingRepair)
        {
            return;
        }

        var snapshot = session.CurrentReport.Snapshot;
        var actions = BuildKeeperServiceSetupActions(
            snapshot.MonitorService,
            snapshot.FamilySafety.CompanionService);
        if (actions.Count == 0)
        {
            UpdateActivationUI();
            return;
        }

        if (SetupKeeperServicesButton is not null)
        {
            SetupKeeperServicesButton.IsEnabled = false;
        }

        await ExecuteSetupActionsWithSingleRefreshAsync(actions);
        UpdateActivationUI();
    }

    /// <summary>
    /// Runs the actions in order, and only the last one refreshes the session, so several repairs
    /// lead to one review. Example: the main service is installed but manual and stopped, and the
    /// companion is installed but stopped, giving three actions. Indexes 0 and 1 run with
    /// refreshAfter false and index 2 with true. If index 1 fails, the loop refreshes, shows the
    /// failure and stops before index 2.
    /// </summary>
    private async Task ExecuteSetupActionsWithSingleRefreshAsync(
        IReadOnlyList<RepairActionDefinition> actions)
    {
        var session = App.Instance.Session;
        BeginKeeperSetupProgress("Preparing SolleTor Keeper services...");
        await Task.Yield();

        try
        {
            for (var index = 0; index < actions.Count; index++)
            {
                var action = actions[index];
                var refreshAfter = index == actions.Count - 1;
                SetKeeperSetupProgress($"{action.Title}...");
                await session.ExecuteRepairAsync(action, refreshAfter: refreshAfter);
                if (session.LastRepairResult is { Succeeded: false } failure)
                {
                    if (!refreshAfter)
                    {
                        SetKeeperSetupProgress("Reviewing updated service state...");
                        await session.RefreshAsync();
                    }

                    await ShowOnboardingActionResultAsync(failure);
                    return;
                }
            }
        }
        finally
        {
            // Always clears the setup flag, then redraws so the activate or setup button returns
            // in the right state.
            _isRunningKeeperSetupActions = false;
            _keeperSetupProgressText = string.Empty;
            UpdateActivationUI();
            UpdateActivationProgressUI();
        }
    }

    /// <summary>
    /// Shows the current time and Windows timezone from configuration and keeps the combo box in
    /// step with it. The info bar opens only when an approved timezone exists.
    /// </summary>
    private void UpdateTimeSafeguardUI()
    {
        var config = App.Instance.Session.Configuration;
        if (SetupLocalTimeText is not null)
        {
            SetupLocalTimeText.Text = $"Current local time: {DateTimeOffset.Now.LocalDateTime:g}";
        }

        if (SetupCurrentTimeZoneText is not null)
        {
            SetupCurrentTimeZoneText.Text = $"Current Windows timezone: {config.CurrentTimeZoneDisplayName}";
        }

        var hasApprovedTimeZone = !string.IsNullOrWhiteSpace(config.ApprovedTimeZoneId);
        SelectSetupTimeZone(config);

        if (SetupApprovedTimeZoneText is not null)
        {
            SetupApprovedTimeZoneText.Text = hasApprovedTimeZone
                ? $"Selected timezone: {KeeperTimeZoneOptions.GetDisplayName(_timeZoneOptions, config.ApprovedTimeZoneId)}"
                : "Select the correct timezone for the family schedule. The current Windows timezone may already have been changed.";
        }

        if (SetupTimeZoneInfoBar is not null)
        {
            SetupTimeZoneInfoBar.IsOpen = hasApprovedTimeZone;
            SetupTimeZoneInfoBar.Message = hasApprovedTimeZone
                ? "Keeper will restore this timezone if it changes."
                : string.Empty;
        }
    }

    private void SelectSetupTimeZone(KeeperConfigurationState config)
    {
        if (SetupApprovedTimeZoneComboBox is null)
        {
            return;
        }

        // Prefers the approved timezone and falls back to the current Windows one, so the first
        // visit preselects the present timezone.
        var preferredTimeZoneId = string.IsNullOrWhiteSpace(config.ApprovedTimeZoneId)
            ? config.CurrentTimeZoneId
            : config.ApprovedTimeZoneId;
        var option = KeeperTimeZoneOptions.FindById(_timeZoneOptions, preferredTimeZoneId);
        // Assigns only when a different option object is selected, so repeated renders leave an
        // unchanged selection alone. An id with no matching option leaves the selection as it is.
        if (option is not null && !ReferenceEquals(SetupApprovedTimeZoneComboBox.SelectedItem, option))
        {
            SetupApprovedTimeZoneComboBox.SelectedItem = option;
        }
    }

    private string GetSelectedSetupTimeZoneId()
    {
        // Returns an empty string when nothing is selected or the item is of another type.
        return (SetupApprovedTimeZoneComboBox?.SelectedItem as KeeperTimeZoneOption)?.Id ?? string.Empty;
    }

    /// <summary>
    /// Takes the part after the last backslash: DOMAIN\bob gives bob, and a name without a
    /// backslash is returned as is.
    /// </summary>
    private static string GetCurrentUserShortName()
    {
        var identityName = WindowsIdentity.GetCurrent().Name;
        return identityName.Contains('\\')
            ? identityName.Split('\\').Last()
            : identityName;
    }

    private void BeginFamilySafetyServiceProgress(string text)
    {
        _isRunningFamilySafetyServiceAction = true;
        _familySafetyServiceProgressText = text;
        UpdateFamilySafetyServiceProgressUI();
    }

    private void SetFamilySafetyServiceProgress(string text)
    {
        _familySafetyServiceProgressText = text;
        UpdateFamilySafetyServiceProgressUI();
    }

    /// <summary>
    /// While running, the text comes from the session's refresh text, then its repair text, then
    /// this page's step text, then a generic message. When idle, the action buttons show and the
    /// text is cleared.
    /// </summary>
    private void UpdateFamilySafetyServiceProgressUI()
    {
        if (FamilySafetyServiceActionPanel is null ||
            FamilySafetyServiceProgressPanel is null ||
            FamilySafetyServiceProgressRing is null ||
            FamilySafetyServiceProgressText is null)
        {
            return;
        }

        var isRunning = _isRunningFamilySafetyServiceAction;
        FamilySafetyServiceActionPanel.Visibility = isRunning ? Visibility.Collapsed : Visibility.Visible;
        FamilySafetyServiceProgressPanel.Visibility = isRunning ? Visibility.Visible : Visibility.Collapsed;
        FamilySafetyServiceProgressRing.IsActive = isRunning;
        FamilySafetyServiceProgressText.Text = isRunning
            ? FirstNonEmpty(
                App.Instance.Session.IsRefreshing ? App.Instance.Session.RefreshProgressText : string.Empty,
                App.Instance.Session.IsApplyingRepair ? App.Instance.Session.RepairProgressText : string.Empty,
                _familySafetyServiceProgressText,
                "Updating Windows Family Safety service...")
            : string.Empty;
    }

    /// <summary>
    /// Chooses one of four states: setup running, safeguards not configured, configured but
    /// services need work, or fully enabled. Configured means tamper-proofing is on together with
    /// child admin prevention or at least one execution guard. Tamper-proofing plus the browser
    /// limit counts; the browser limit alone does not.
    /// </summary>
    private void UpdateActivationUI()
    {
        if (ActivateInstructionText is null || ActivateButton is null ||
            ActivationWarningInfoBar is null || ActivationSuccessInfoBar is null)
        {
            return;
        }

        var session = App.Instance.Session;
        var config = session.Configuration;

        bool isTamperProofingOn = config.IsTamperProofingEnabled;
        bool isChildAdminPreventionOn = config.IsChildAdminPreventionEnabled;
        bool isAnyGuardOn = config.IsChildProcessExecutionGuardEnabled ||
                            config.IsChildHighRiskExecutableBlockEnabled ||
                            config.IsChildBrowserLimitEnabled ||
                            config.IsChildUnknownPathExecutableBlockEnabled;
        bool isConfigured = isTamperProofingOn && (isChildAdminPreventionOn || isAnyGuardOn);

        if (_isRunningKeeperSetupActions)
        {
            ActivateInstructionText.Text = "Setting up SolleTor Keeper services...";
            ActivateButton.Visibility = Visibility.Collapsed;
            if (SetupKeeperServicesButton is not null)
            {
                SetupKeeperServicesButton.Visibility = Visibility.Collapsed;
            }
            ActivationWarningInfoBar.IsOpen = false;
            ActivationSuccessInfoBar.IsOpen = false;
            UpdateActivationProgressUI();
            return;
        }

        // Not configured: shows the activate button, enabled only when no repair or setup action
        // is running.
        if (!isConfigured)
        {
            ActivateInstructionText.Text = "Clicking the button below will:";
            ActivateButton.Visibility = Visibility.Visible;
            ActivateButton.IsEnabled = !_isRunningKeeperSetupActions && !session.IsApplyingRepair;
            if (SetupKeeperServicesButton is not null)
            {
                SetupKeeperServicesButton.Visibility = Visibility.Collapsed;
            }
            ActivationWarningInfoBar.IsOpen = false;
            ActivationSuccessInfoBar.IsOpen = false;
        }
        else
        {
            ActivateButton.Visibility = Visibility.Collapsed;
            if (SetupKeeperServicesButton is not null)
            {
                SetupKeeperServicesButton.Visibility = Visibility.Collapsed;
                SetupKeeperServicesButton.IsEnabled = !_isRunningKeeperSetupActions && !session.IsApplyingRepair;
            }

            var report = session.CurrentReport;
            // Configured but without a report, the service state cannot be judged, so the page
            // asks for a system review.
            if (report is null)
            {
                ActivateInstructionText.Text = "SolleTor Keeper safeguard settings are on. Run a system review so setup can confirm the background services.";
                ActivationWarningInfoBar.Title = "Run system review";
                ActivationWarningInfoBar.Message = "Keeper needs one system review before it can finish setup.";
                ActivationWarningInfoBar.IsOpen = true;
                ActivationSuccessInfoBar.IsOpen = false;
            }
            else if (BuildKeeperServiceSetupActions(
                         report.Snapshot.MonitorService,
                         report.Snapshot.FamilySafety.CompanionService).Count > 0)
            {
                // Services need work: shows the setup button and a message listing each missing,
                // non-automatic or stopped service.
                ActivateInstructionText.Text = "SolleTor Keeper safeguard settings are on. Finish setting up SolleTor Keeper services before safeguards are active.";
                ActivationWarningInfoBar.Title = "Set up SolleTor Keeper services";
                ActivationWarningInfoBar.Message = BuildKeeperServicesSetupMessage(
                    report.Snapshot.MonitorService,
                    report.Snapshot.FamilySafety.CompanionService);
                if (SetupKeeperServicesButton is not null)
                {
                    SetupKeeperServicesButton.Visibility = Visibility.Visible;
                    SetupKeeperServicesButton.IsEnabled = !_isRunningKeeperSetupActions && !session.IsApplyingRepair;
                }
                ActivationWarningInfoBar.IsOpen = true;
                ActivationSuccessInfoBar.IsOpen = false;
            }
            else
            {
                ActivateInstructionText.Text = "SolleTor Keeper safeguards are currently enabled:";
                ActivationWarningInfoBar.IsOpen = false;
                ActivationSuccessInfoBar.IsOpen = true;
            }
        }
    }

    /// <summary>
    /// Changes only the text. Nothing is shown unless BeginKeeperSetupProgress has already set the
    /// running flag.
    /// </summary>
    private void SetKeeperSetupProgress(string text)
    {
        _keeperSetupProgressText = text;
        UpdateActivationProgressUI();
    }

    /// <summary>
    /// Sets the flag before redrawing, so UpdateActivationUI hides both buttons while the actions
    /// run.
    /// </summary>
    private void BeginKeeperSetupProgress(string text)
    {
        _isRunningKeeperSetupActions = true;
        _keeperSetupProgressText = text;
        UpdateActivationUI();
        UpdateActivationProgressUI();
    }

    /// <summary>
    /// Text comes from the refresh text during a refresh, from the repair text or this page's step
    /// text during a repair, and otherwise from the step text, each with a generic fallback.
    /// </summary>
    private void UpdateActivationProgressUI()
    {
        if (ActivationProgressPanel is null ||
            ActivationProgressRing is null ||
            ActivationProgressText is null)
        {
            return;
        }

        var isRunning = _isRunningKeeperSetupActions;
        ActivationProgressPanel.Visibility = isRunning ? Visibility.Visible : Visibility.Collapsed;
        ActivationProgressRing.IsActive = isRunning;
        if (!isRunning)
        {
            ActivationProgressText.Text = string.Empty;
            return;
        }

        var session = App.Instance.Session;
        ActivationProgressText.Text = session.IsRefreshing
            ? FirstNonEmpty(session.RefreshProgressText, "Reviewing updated service state...")
            : session.IsApplyingRepair
                ? FirstNonEmpty(session.RepairProgressText, _keeperSetupProgressText, "Setting up SolleTor Keeper services...")
                : FirstNonEmpty(_keeperSetupProgressText, "Setting up SolleTor Keeper services...");
    }

    /// <summary>
    /// Acts only when the main window hosts a Frame showing ShellPage; otherwise the click does
    /// nothing.
    /// </summary>
    private void OnContinueClick(object sender, RoutedEventArgs e)
    {
        if (App.Instance.MainWindow.Content is Frame frame && frame.Content is ShellPage shellPage)
        {
            shellPage.SelectMenuItem("overview");
        }
    }

    private async void OnOpenNotificationSettingsClick(object sender, RoutedEventArgs e)
    {
        await WindowsSettingsLauncher.OpenNotificationsSettingsAsync();
    }

    private void OnOpenWebGuardSetupClick(object sender, RoutedEventArgs e)
    {
        if (App.Instance.MainWindow.Content is Frame frame && frame.Content is ShellPage shellPage)
        {
            shellPage.SelectMenuItem("webguard");
        }
    }

    /// <summary>
    /// Clamps the index (a saved 12 becomes 9, and -1 becomes 0), optionally saves it, and shows
    /// only the matching page. Navigating also re-renders. Reaching index 4 starts the roster fetch
    /// without awaiting it.
    /// </summary>
    private void ShowWizardStep(int stepIndex, bool persistStep = true)
    {
        _wizardStepIndex = Math.Clamp(stepIndex, 0, WizardStepCount - 1);
        if (persistStep)
        {
            App.Instance.Session.SetSetupGuideStepIndex(_wizardStepIndex);
        }

        // Array order sets the step numbers. Index 1 is WizardPageAccount, which the Next button
        // guards with the pairing check. Index 4 is WizardPage3, which starts the roster fetch.
        var pages = new FrameworkElement?[]
        {
            WizardPage0,
            WizardPageAccount,
            WizardPage1,
            WizardPage2,
            WizardPage3,
            WizardPage6,
            WizardPage7,
            WizardPageNotifications,
            WizardPageBrowser,
            WizardPage4
        };

        for (var index = 0; index < pages.Length; index++)
        {
            if (pages[index] is not null)
            {
                pages[index]!.Visibility = index == _wizardStepIndex ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        UpdateWizardNavigation();
        Render();
        if (_wizardStepIndex == 4)
        {
            _ = EnsureChildRosterLoadedAsync();
        }
    }

    /// <summary>
    /// Fetches the parent account's children once, while a parent session exists. Their non-blank
    /// display names become the options on each row in the current list.
    /// </summary>
    private async Task EnsureChildRosterLoadedAsync()
    {
        if (_childRosterLoaded || !_remoteClient.HasParentSession)
        {
            return;
        }

        try
        {
            _accountChildren = await _remoteClient.ListChildrenAsync();
            _childRosterLoaded = true;

            var knownNames = _accountChildren
                .Select(child => child.DisplayName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToList();

            foreach (var account in _childAccounts)
            {
                account.ChildOptions = knownNames;
            }

            if (ChildAccountList is not null)
            {
                _isRendering = true;
                // Clearing and reassigning ItemsSource makes the list rebuild its rows so the new
                // ChildOptions appear. _isRendering keeps the checkbox handler from saving
                // meanwhile.
                ChildAccountList.ItemsSource = null;
                ChildAccountList.ItemsSource = _childAccounts;
                _isRendering = false;
            }
        }
        catch (Exception)
        {
            // A failed fetch still counts as loaded, so it is not retried, and the rows keep their
            // previous options.
            _childRosterLoaded = true;
        }
    }

    /// <summary>
    /// Maps each watched row's trimmed SID to a remote child id found or created from its nickname.
    /// It skips rows with a blank SID, the SID text Unavailable or a blank nickname, and nicknames
    /// the resolver gives no id. Returns null without a parent session.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string>?> ResolveChildLinksAsync(
        IReadOnlyList<KeeperAccountViewModel> selectedChildren)
    {
        if (!_remoteClient.HasParentSession)
        {
            return null;
        }

        var roster = _accountChildren.ToList();
        // Keys are compared without case, and a later row with the same SID overwrites an earlier
        // one.
        var links = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var account in selectedChildren)
        {
            var sid = account.Sid?.Trim();
            var nickname = account.Nickname?.Trim();
            if (string.IsNullOrWhiteSpace(sid) || string.Equals(sid, "Unavailable", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(nickname))
            {
                continue;
            }

            var childId = await KeeperChildLinkResolver.ResolveOrCreateChildIdAsync(_remoteClient, roster, nickname);
            if (string.IsNullOrEmpty(childId))
            {
                continue;
            }

            // The id is also stored on the row.
            account.ChildId = childId;
            links[sid] = childId;
        }

        return links;
    }

    /// <summary>
    /// Hides Back on the first step, locks Next while pairing runs, and relabels Next on the last
    /// step.
    /// </summary>
    private void UpdateWizardNavigation()
    {
        if (WizardBackButton is null || WizardNextButton is null)
        {
            return;
        }

        WizardBackButton.Visibility = _wizardStepIndex == 0 ? Visibility.Collapsed : Visibility.Visible;
        WizardNextButton.IsEnabled = !_isRunningParentAccountAction;
        if (_wizardStepIndex == WizardStepCount - 1)
        {
            WizardNextButton.Content = "Continue to Dashboard";
        }
        else
        {
            WizardNextButton.Content = "Next Step";
        }
    }

    /// <summary>
    /// A service counts as running only if it is installed and its status is Running, ignoring
    /// case.
    /// </summary>
    private static bool IsServiceRunning(ServiceSnapshot service)
    {
        return service.IsInstalled &&
               string.Equals(service.Status, "Running", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the repairs that get both services installed and running. For the main service:
    /// install it if missing; otherwise add automatic startup if needed and start it if stopped.
    /// For the companion: install it if missing or start it if stopped, with no startup-mode check.
    /// Example: main installed, manual and running, with the companion missing, gives
    /// set-monitor-service-automatic then install-companion-service.
    /// </summary>
    private static IReadOnlyList<RepairActionDefinition> BuildKeeperServiceSetupActions(
        ServiceSnapshot productService,
        ServiceSnapshot companionService)
    {
        var actions = new List<RepairActionDefinition>();
        var productServiceName = FirstNonEmpty(productService.ServiceName, ProductServiceName);
        var companionServiceName = FirstNonEmpty(companionService.ServiceName, CompanionServiceName);

        if (!productService.IsInstalled)
        {
            actions.Add(new RepairActionDefinition
            {
                ActionKey = "install-monitor-service",
                Target = productServiceName,
                Title = "Install SolleTor Keeper Service",
                Description = "Install and start the main SolleTor Keeper PC service.",
                CanExecuteLocally = true
            });
        }
        else
        {
            if (!IsAutomaticStartMode(productService.StartMode))
            {
                actions.Add(new RepairActionDefinition
                {
                    ActionKey = "set-monitor-service-automatic",
                    Target = productServiceName,
                    Title = "Turn on SolleTor Keeper Service startup",
                    Description = "Set the main SolleTor Keeper PC service to start with Windows.",
                    CanExecuteLocally = true
                });
            }

            if (!IsServiceRunning(productService))
            {
                actions.Add(new RepairActionDefinition
                {
                    ActionKey = "start-monitor-service",
                    Target = productServiceName,
                    Title = "Start SolleTor Keeper Service",
                    Description = "Start the main SolleTor Keeper PC service.",
                    CanExecuteLocally = true
                });
            }
        }

        if (!companionService.IsInstalled)
        {
            actions.Add(new RepairActionDefinition
            {
                ActionKey = "install-companion-service",
                Target = companionServiceName,
                Title = "Install SolleTor Keeper RS",
                Description = "Install and start the SolleTor Keeper safety restore service.",
                CanExecuteLocally = true
            });
        }
        else if (!IsServiceRunning(companionService))
        {
            actions.Add(new RepairActionDefinition
            {
                ActionKey = "start-companion-service",
                Target = companionServiceName,
                Title = "Start SolleTor Keeper RS",
                Description = "Start the SolleTor Keeper safety restore service.",
                CanExecuteLocally = true
            });
        }

        return actions;
    }

    /// <summary>
    /// Uses the same checks as the action list, one sentence per issue. For example, a stopped main
    /// service and a missing companion give two sentences before the closing instruction.
    /// </summary>
    private static string BuildKeeperServicesSetupMessage(
        ServiceSnapshot productService,
        ServiceSnapshot companionService)
    {
        var notes = new List<string>();
        AddKeeperServiceSetupNote(notes, "Main Keeper service", productService, checkAutomaticStartup: true);
        AddKeeperServiceSetupNote(notes, "Safety restore service", companionService);

        if (notes.Count == 0)
        {
            return "SolleTor Keeper services are ready.";
        }

        return $"{string.Join(" ", notes)} Use this setup step to install or start the services.";
    }

    /// <summary>
    /// A missing service gets a single note. An installed one can get both a startup note and a
    /// running note.
    /// </summary>
    private static void AddKeeperServiceSetupNote(
        List<string> notes,
        string label,
        ServiceSnapshot service,
        bool checkAutomaticStartup = false)
    {
        if (!service.IsInstalled)
        {
            notes.Add($"{label} is not installed yet.");
            return;
        }

        if (checkAutomaticStartup && !IsAutomaticStartMode(service.StartMode))
        {
            notes.Add($"{label} is not set to start with Windows yet.");
        }

        if (!IsServiceRunning(service))
        {
            notes.Add($"{label} is not running yet.");
        }
    }

    /// <summary>
    /// Accepts Automatic, Auto and Auto Start, ignoring case. Null, blank or any other string
    /// counts as not automatic.
    /// </summary>
    private static bool IsAutomaticStartMode(string? startMode)
    {
        return !string.IsNullOrWhiteSpace(startMode) &&
               (string.Equals(startMode, "Automatic", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(startMode, "Auto", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(startMode, "Auto Start", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, or an empty string when none
    /// is.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return string.Empty;
    }

    private void OnWizardBackClick(object sender, RoutedEventArgs e)
    {
        if (_wizardStepIndex > 0)
        {
            ShowWizardStep(_wizardStepIndex - 1);
        }
    }

    /// <summary>
    /// On the account step (index 1), Next is refused with a dialog until saved settings show the
    /// PC is paired. On the last step, Next leaves the wizard like the continue button.
    /// </summary>
    private void OnWizardNextClick(object sender, RoutedEventArgs e)
    {
        if (_wizardStepIndex == 1 && !IsParentAccountConfigured())
        {
            // The dialog task is not awaited, so the click returns while the dialog is still open.
            _ = ShowOnboardingMessageAsync(
                "Pairing needed",
                "Enter the 6-digit pairing code from the SolleTor web portal or parent mobile app to pair this PC before continuing.");
            return;
        }

        if (_wizardStepIndex < WizardStepCount - 1)
        {
            ShowWizardStep(_wizardStepIndex + 1);
        }
        else
        {
            OnContinueClick(sender, e);
        }
    }

    /// <summary>
    /// Uses the page's XamlRoot, which WinUI requires to show a ContentDialog.
    /// </summary>
    private async Task ShowOnboardingMessageAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = message,
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// Close is the default button, so pressing Enter cancels; only the primary button returns
    /// true.
    /// </summary>
    private async Task<bool> ConfirmOnboardingActionAsync(
        RepairActionDefinition action,
        string prompt,
        string primaryButtonText)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = action.Title,
            Content = prompt,
            PrimaryButtonText = primaryButtonText,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };

        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// A blank message is replaced by a note naming the target.
    /// </summary>
    private async Task ShowOnboardingActionResultAsync(RepairExecutionResult result)
    {
        var title = result.Succeeded ? "Setup action completed" : "Setup action failed";
        var message = string.IsNullOrWhiteSpace(result.Message)
            ? $"Windows did not return details for target '{result.Target}'."
            : result.Message;

        await ShowOnboardingMessageAsync(title, message);
    }

    /// <summary>
    /// The user counts as an administrator if a local account with that name is flagged as one, or
    /// the name is listed among the administrator group members. Names are compared after
    /// normalizing, so PC\alice matches alice.
    /// </summary>
    private static bool IsCurrentUserAdministrator(AccountSnapshot accounts, string currentUserName)
    {
        return accounts.LocalUsers.Any(account =>
                   account.IsAdministrator &&
                   MatchesUserName(account.UserName, currentUserName))
               || accounts.AdministratorMembers.Any(member =>
                   MatchesUserName(member, currentUserName));
    }

    /// <summary>
    /// Checks this process's token. Under UAC a non-elevated token does not report the
    /// Administrator role, so the result reflects elevation rather than group membership.
    /// </summary>
    private static bool IsCurrentProcessElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Looks up the saved nickname by trimmed SID. A missing or blank nickname falls back to the
    /// user name.
    /// </summary>
    private static string ResolveInitialNickname(SolleTor.Keeper.Windows.KeeperSession session, string? sid, string userName)
    {
        if (!string.IsNullOrWhiteSpace(sid) &&
            session.WatchedAccountNicknames.TryGetValue(sid.Trim(), out var nickname) &&
            !string.IsNullOrWhiteSpace(nickname))
        {
            return nickname;
        }

        return userName ?? string.Empty;
    }

    /// <summary>
    /// Matches a built-in account named Administrator, or one whose SID ends in -500, the
    /// well-known relative id of the built-in Administrator. A renamed account is therefore still
    /// found.
    /// </summary>
    private static bool IsBuiltInAdministratorAccount(LocalUserAccount account)
    {
        return account.IsBuiltIn &&
               (string.Equals(account.UserName, "Administrator", StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrWhiteSpace(account.Sid) && account.Sid.EndsWith("-500", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Compares the parts after the last backslash, ignoring case.
    /// </summary>
    private static bool MatchesUserName(string left, string right)
    {
        return string.Equals(NormalizeUserName(left), NormalizeUserName(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims the value, then drops everything up to the last backslash: " PC\alice" becomes alice,
    /// and null becomes an empty string.
    /// </summary>
    internal static string NormalizeUserName(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        var separatorIndex = normalized.LastIndexOf('\\');
        return separatorIndex >= 0
            ? normalized[(separatorIndex + 1)..]
            : normalized;
    }
}
