/*
 * Drives the repair page from the app-wide session. On load it subscribes to the session's state
 * and repair-progress events, and each event re-renders the whole page, queued onto the UI thread
 * when the event comes from elsewhere. Render splits the session's local repair actions into the
 * System File Checker action, which gets its own card with an animated progress bar, and the
 * remaining actions, which are bound to a list. It then sets the status info bar, the empty state,
 * the WinRE and BitLocker advanced panels and the repair history. Click handlers take or build a
 * RepairActionDefinition, confirm it through KeeperDialogService and pass it to the session, whose
 * later events trigger the next render.
 */
using SolleTor.Keeper.App.Models;
using SolleTor.Keeper.App.Services;
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Windows;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;

namespace SolleTor.Keeper.App.Views;

public sealed partial class RepairPage : Page
{
    /// <summary>
    /// Storyboard currently animating the scan progress bar. Its Completed handler compares itself
    /// against this field, so a storyboard that a newer target has replaced leaves the bar alone.
    /// </summary>
    private Storyboard? _systemScanProgressStoryboard;
    /// <summary>
    /// Set by Render when WinRE is judged disabled. While it is true, OnAdvancedOptionsChanged
    /// turns the advanced options checkbox back on, so the panel holding the re-enable button
    /// cannot be hidden.
    /// </summary>
    private bool _advancedOptionsRequired;
    /// <summary>
    /// These keys are shared by the label switch, the history lookups and the advanced buttons. The
    /// comparisons elsewhere ignore case, but the switch in BuildRepairActionLabel matches them
    /// exactly.
    /// </summary>
    private const string DisableWindowsRecoveryEnvironmentActionKey = "disable-windows-recovery-environment";
    private const string EnableWindowsRecoveryEnvironmentActionKey = "enable-windows-recovery-environment";
    private const string OpenBitLockerSettingsActionKey = "open-bitlocker-settings";
    /// <summary>
    /// NaN means no progress has been shown yet, so the first UpdateSystemScanProgressBar call sets
    /// the bar directly instead of animating from zero.
    /// </summary>
    private double _systemScanProgressTarget = double.NaN;
    /// <summary>
    /// View models currently bound to RepairHistoryList. They are kept so a later render can
    /// compare keys and carry each item's IsExpanded state over.
    /// </summary>
    private List<KeeperRepairHistoryViewModel> _renderedRepairHistory = [];

    public RepairPage()
    {
        InitializeComponent();
        // Subscribing on Loaded and unsubscribing on Unloaded, rather than in the constructor,
        // stops a page that has left the visual tree from receiving events from the long-lived
        // session.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Both events go to one handler. Render runs right after subscribing so the page shows the
        // current session at once, not only after the next event.
        App.Instance.Session.StateChanged += OnSessionStateChanged;
        App.Instance.Session.RepairProgressChanged += OnSessionStateChanged;
        Render();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        App.Instance.Session.StateChanged -= OnSessionStateChanged;
        App.Instance.Session.RepairProgressChanged -= OnSessionStateChanged;
    }

    /// <summary>
    /// Session events may be raised off the UI thread, and controls can only be touched on it. In
    /// that case Render is queued on the page's dispatcher; if TryEnqueue refuses, that render is
    /// skipped.
    /// </summary>
    private void OnSessionStateChanged(object? sender, EventArgs e)
    {
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(Render);
            return;
        }

        Render();
    }

    /// <summary>
    /// Recomputes every visible part of the page from the session on each call. This lets any event
    /// call it without tracking what changed.
    /// </summary>
    private void Render()
    {
        var session = App.Instance.Session;
        var report = session.CurrentReport;
        // A missing report gives an empty findings collection, so the empty-state builder never
        // receives null findings.
        var findings = report?.Findings ?? [];
        var localRepairs = session.LocalRepairActions;
        // Only the first sfc-scan action feeds the scan card, while every sfc-scan action is kept
        // out of the general repair list.
        var systemScanRepair = localRepairs.FirstOrDefault(IsSystemScanRepair);
        var repairs = localRepairs
            .Where(repair => !IsSystemScanRepair(repair))
            .ToList();
        // Progress shows both while sfc-scan is running and after a scan was the last result. Once
        // any other repair finishes, LastRepairResult changes and the progress panel hides again.
        var isRunningSystemScan = session.IsApplyingRepair &&
            string.Equals(session.ApplyingRepairActionKey, "sfc-scan", StringComparison.OrdinalIgnoreCase);
        var lastSystemScan = string.Equals(session.LastRepairResult?.ActionKey, "sfc-scan", StringComparison.OrdinalIgnoreCase);
        var showSystemScanProgress = isRunningSystemScan || lastSystemScan;
        // A finished scan keeps the card visible even after the session no longer offers the
        // sfc-scan action.
        var showSystemScanCard = showSystemScanProgress || systemScanRepair is not null;
        SystemScanCard.Visibility = showSystemScanCard ? Visibility.Visible : Visibility.Collapsed;
        SystemScanDescriptionText.Text = systemScanRepair?.Description ??
            "Run the native Windows System File Checker directly as sfc.exe /scannow. " +
            "The card tracks the verification percentage while Windows reports progress.";
        SystemScanButton.CommandParameter = systemScanRepair;
        SystemScanButton.Visibility = systemScanRepair is null ? Visibility.Collapsed : Visibility.Visible;
        // The button is off while any repair is applying, not only a scan, so a scan cannot start
        // on top of another repair.
        SystemScanButton.IsEnabled = !session.IsApplyingRepair && systemScanRepair is not null;
        SystemScanProgressPanel.Visibility = showSystemScanProgress ? Visibility.Visible : Visibility.Collapsed;
        if (showSystemScanProgress)
        {
            // Clamped before display: for example, 104.6 shows as 100% and 42.4 shows as 42%.
            var progressValue = Math.Clamp(session.RepairProgressValue, 0, 100);
            UpdateSystemScanProgressBar(progressValue);
            SystemScanProgressPercentText.Text = $"{Math.Round(progressValue):0}%";
            SystemScanProgressText.Text = string.IsNullOrWhiteSpace(session.RepairProgressText)
                ? "System File Checker is running..."
                : session.RepairProgressText;
            // After the scan has finished, this line shows the condensed result message. While the
            // scan is running, it shows the latest raw output line, or a waiting text if there is
            // none yet.
            SystemScanOutputText.Text = !isRunningSystemScan && lastSystemScan
                ? BuildSystemScanSummaryText(session.LastRepairResult?.Message ?? string.Empty)
                : string.IsNullOrWhiteSpace(session.RepairProgressOutput)
                    ? "Waiting for SFC output..."
                    : "Latest output: " + session.RepairProgressOutput;
        }

        // Precedence is: a running scan, then the last repair result, then the session's last
        // error, otherwise the bar closes. A running repair that is not a scan falls through to
        // the previous result.
        if (isRunningSystemScan)
        {
            RepairStatusInfoBar.IsOpen = true;
            RepairStatusInfoBar.Severity = InfoBarSeverity.Informational;
            RepairStatusInfoBar.Message = "Running System File Checker. Progress is shown in the System File Scan card.";
        }
        else if (session.LastRepairResult is not null)
        {
            RepairStatusInfoBar.IsOpen = true;
            RepairStatusInfoBar.Severity = session.LastRepairResult.Succeeded
                ? InfoBarSeverity.Success
                : InfoBarSeverity.Error;
            // Scan results go through BuildSystemScanSummaryText so the info bar and the card show
            // the same summary.
            RepairStatusInfoBar.Message = lastSystemScan
                ? BuildSystemScanSummaryText(session.LastRepairResult.Message)
                : session.LastRepairResult.Message;
        }
        else if (!string.IsNullOrWhiteSpace(session.LastError))
        {
            RepairStatusInfoBar.IsOpen = true;
            RepairStatusInfoBar.Severity = InfoBarSeverity.Error;
            RepairStatusInfoBar.Message = session.LastError;
        }
        else
        {
            RepairStatusInfoBar.IsOpen = false;
            RepairStatusInfoBar.Message = string.Empty;
        }

        RepairsList.ItemsSource = repairs;
        // The empty-state text depends on why there are no repairs, and it is only recomputed
        // while the list is empty.
        if (repairs.Count == 0)
        {
            var (repairEmptyStateTone, repairEmptyStateText) = BuildRepairEmptyState(report, findings, systemScanRepair, session.LastRepairResult);
            KeeperVisuals.ApplyStatus(
                EmptyStateIcon,
                EmptyStateText,
                repairEmptyStateTone,
                repairEmptyStateText);
        }

        EmptyStatePanel.Visibility = repairs.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        RepairsList.Visibility = repairs.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
        // A disabled WinRE forces the advanced options open so the enable button stays reachable.
        // Render only ever checks the box and never unchecks it, so the user's own choice stands
        // when nothing forces it.
        _advancedOptionsRequired = IsWindowsRecoveryEnvironmentDisabled(
            report?.Snapshot.RecoveryEnvironment,
            session.RepairHistory);
        if (_advancedOptionsRequired)
        {
            ShowAdvancedOptionsCheckBox.IsChecked = true;
        }

        AdvancedOptionsPanel.Visibility = ShowAdvancedOptionsCheckBox.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
        RenderWindowsRecoveryEnvironmentStatus(
            report?.Snapshot.RecoveryEnvironment,
            session.IsApplyingRepair,
            session.RepairHistory);
        RenderBitLockerProtectionStatus(
            report?.Snapshot.BitLockerProtection,
            session.IsApplyingRepair);

        // Runs last and may leave the bound history untouched; see RenderRepairHistory.
        RenderRepairHistory(session);
    }

    /// <summary>
    /// Rebuilds the history view models only when the sequence of keys differs from what is bound.
    /// Otherwise ItemsSource is left as it is, so renders driven by progress events do not rebind
    /// the list or reset each item's expansion.
    /// </summary>
    private void RenderRepairHistory(KeeperSession session)
    {
        var repairHistory = session.RepairHistory;
        if (!RepairHistoryMatches(repairHistory, _renderedRepairHistory))
        {
            // Captures the expansion state of the entries currently shown, keyed ordinally by
            // their history key, before they are replaced.
            var expandedByKey = _renderedRepairHistory.ToDictionary(
                item => item.Key,
                item => item.IsExpanded,
                StringComparer.Ordinal);

            _renderedRepairHistory = repairHistory
                .Select(repair =>
                {
                    var key = CreateRepairHistoryKey(repair);
                    // An entry that was already shown keeps its expansion. A new entry starts
                    // expanded only if the session marks it as part of the current run.
                    var isExpanded = expandedByKey.TryGetValue(key, out var savedExpanded)
                        ? savedExpanded
                        : session.IsCurrentRunRepair(repair);

                    return CreateRepairHistoryViewModel(repair, key, isExpanded);
                })
                .ToList();

            RepairHistoryList.ItemsSource = _renderedRepairHistory;
        }

        NoRepairHistoryText.Visibility = repairHistory.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        RepairHistoryList.Visibility = repairHistory.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Checks the count, then the key at each index in order. A reordered history therefore counts
    /// as changed even when it holds the same entries, while two empty lists match.
    /// </summary>
    private static bool RepairHistoryMatches(
        IReadOnlyList<RepairExecutionResult> current,
        IReadOnlyList<KeeperRepairHistoryViewModel> rendered)
    {
        if (current.Count != rendered.Count)
        {
            return false;
        }

        for (var index = 0; index < current.Count; index++)
        {
            if (!string.Equals(
                    CreateRepairHistoryKey(current[index]),
                    rendered[index].Key,
                    StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The summary line reads like "Done: Run System File Checker for System at" followed by the
    /// local time in the current culture's short "g" format. A blank target becomes "this computer"
    /// and a blank message gets a fixed placeholder.
    /// </summary>
    private static KeeperRepairHistoryViewModel CreateRepairHistoryViewModel(
        RepairExecutionResult repair,
        string key,
        bool isExpanded)
    {
        var statusLabel = repair.Succeeded ? "Done" : "Needs retry";
        var actionLabel = BuildRepairActionLabel(repair.ActionKey);
        var target = string.IsNullOrWhiteSpace(repair.Target) ? "this computer" : repair.Target;
        var executed = repair.ExecutedAtUtc.LocalDateTime.ToString("g");
        return new KeeperRepairHistoryViewModel
        {
            Key = key,
            StatusLabel = statusLabel,
            ActionLabel = actionLabel,
            Target = target,
            Message = string.IsNullOrWhiteSpace(repair.Message) ? "No additional details were recorded." : repair.Message,
            ExecutedAtText = executed,
            SummaryLine = $"{statusLabel}: {actionLabel} for {target} at {executed}",
            AccentBrush = repair.Succeeded ? KeeperVisuals.SuccessBrush : KeeperVisuals.ErrorBrush,
            IsExpanded = isExpanded
        };
    }

    /// <summary>
    /// Maps known action keys to readable labels and shows any unknown key unchanged. Matching is
    /// exact and case-sensitive, unlike the OrdinalIgnoreCase checks used elsewhere on this page.
    /// </summary>
    private static string BuildRepairActionLabel(string actionKey)
        => actionKey switch
        {
            "disable-local-account" => "Disable local account",
            "set-local-account-password" => "Set local account password",
            "remove-account-from-administrators" => "Remove account from Administrators",
            "install-monitor-service" => "Install SolleTor Keeper Service",
            "install-companion-service" => "Install SolleTor Keeper RS",
            "start-companion-service" => "Start SolleTor Keeper RS",
            "start-monitor-service" => "Start SolleTor Keeper Service",
            "restart-monitor-service" => "Restart SolleTor Keeper Service",
            "set-monitor-service-automatic" => "Turn on SolleTor Keeper Service startup",
            "set-service-automatic" => "Turn on Windows Family Safety service startup",
            "set-service-disabled" => "Turn off Windows Family Safety service startup",
            "start-service" => "Turn on Windows Family Safety service",
            "stop-service" => "Turn off Windows Family Safety service",
            "enable-scheduled-task" => "Enable Windows Family Safety scheduled task",
            "restore-family-safety-service-registry" => "Recreate Windows Family Safety service entry",
            "repair-family-safety-windows-components" => "Repair Windows component store",
            "sfc-scan" => "Run System File Checker",
            DisableWindowsRecoveryEnvironmentActionKey => "Disable Windows Recovery Environment",
            EnableWindowsRecoveryEnvironmentActionKey => "Enable Windows Recovery Environment",
            OpenBitLockerSettingsActionKey => "Open BitLocker settings",
            _ => actionKey
        };

    /// <summary>
    /// Joins five fields with the unit-separator control character, so as long as no field contains
    /// it, different field values cannot produce the same key. UtcTicks keeps the time exact
    /// whatever the local offset, and string.Join turns null fields into empty segments.
    /// </summary>
    private static string CreateRepairHistoryKey(RepairExecutionResult repair)
        => string.Join(
            "\x1f",
            repair.ActionKey,
            repair.Target,
            repair.Succeeded.ToString(),
            repair.ExecutedAtUtc.UtcTicks.ToString(),
            repair.Message);

    /// <summary>
    /// Moves the bar toward a new target. A forward step is eased over a short animation, while
    /// backward moves and tiny steps are applied at once.
    /// </summary>
    private void UpdateSystemScanProgressBar(double progressValue)
    {
        progressValue = Math.Clamp(progressValue, 0, 100);
        // First display: the value is set without animation and becomes the target.
        if (double.IsNaN(_systemScanProgressTarget))
        {
            _systemScanProgressTarget = progressValue;
            SystemScanProgressBar.Value = progressValue;
            return;
        }

        // Repeated renders that report the same progress, within 0.01, neither restart nor stop
        // the running animation.
        if (Math.Abs(progressValue - _systemScanProgressTarget) < 0.01)
        {
            return;
        }

        _systemScanProgressTarget = progressValue;
        _systemScanProgressStoryboard?.Stop();

        var currentValue = Math.Clamp(SystemScanProgressBar.Value, 0, 100);
        // Backward moves, such as a new scan restarting near 0, and gaps under 0.5 points skip the
        // animation.
        if (progressValue <= currentValue || Math.Abs(progressValue - currentValue) < 0.5)
        {
            SystemScanProgressBar.Value = progressValue;
            return;
        }

        // The duration is 20 ms per percentage point, kept within 120–700 ms. For example, 10 to
        // 30 lasts 400 ms, 10 to 12 is raised to 120 ms, and 0 to 100 is capped at 700 ms.
        var durationMs = Math.Clamp((progressValue - currentValue) * 20, 120, 700);
        // EnableDependentAnimation is required for the platform to run an animation on
        // ProgressBar.Value, which is a dependent animation. Without it, the bar would not move
        // during the animation.
        var animation = new DoubleAnimation
        {
            To = progressValue,
            Duration = new Duration(TimeSpan.FromMilliseconds(durationMs)),
            EnableDependentAnimation = true,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(animation, SystemScanProgressBar);
        Storyboard.SetTargetProperty(animation, "Value");

        var storyboard = new Storyboard();
        storyboard.Children.Add(animation);
        // Only the storyboard that is still current pins the final target and clears the field. A
        // superseded storyboard therefore cannot overwrite a newer value.
        storyboard.Completed += (_, _) =>
        {
            if (ReferenceEquals(_systemScanProgressStoryboard, storyboard))
            {
                SystemScanProgressBar.Value = _systemScanProgressTarget;
                _systemScanProgressStoryboard = null;
            }
        };
        _systemScanProgressStoryboard = storyboard;
        storyboard.Begin();
    }

    /// <summary>
    /// The action comes from the button's CommandParameter; any other sender, or a parameter that
    /// is not a RepairActionDefinition, is ignored.
    /// </summary>
    private async void OnRunRepairClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { CommandParameter: RepairActionDefinition action })
        {
            return;
        }

        // Password changes skip the generic confirmation and ask for the password instead. An
        // empty or cancelled prompt aborts, and the result dialog appears only when the session
        // returns a result.
        if (string.Equals(action.ActionKey, "set-local-account-password", StringComparison.OrdinalIgnoreCase))
        {
            var password = await KeeperDialogService.PromptForLocalAccountPasswordAsync(XamlRoot, action.Target);
            if (string.IsNullOrEmpty(password))
            {
                return;
            }

            var passwordResult = await App.Instance.Session.SetLocalAccountPasswordAsync(action.Target, password);
            if (passwordResult is not null)
            {
                await KeeperDialogService.ShowRepairResultAsync(XamlRoot, passwordResult);
            }

            return;
        }

        // Disabling WinRE has its own confirmation dialog, while every other action gets the
        // generic one naming its title and target. The outcome is shown through the session events
        // that trigger Render.
        var confirmed = string.Equals(action.ActionKey, DisableWindowsRecoveryEnvironmentActionKey, StringComparison.OrdinalIgnoreCase)
            ? await KeeperDialogService.ConfirmWindowsRecoveryEnvironmentDisableAsync(XamlRoot)
            : await KeeperDialogService.ConfirmRepairAsync(XamlRoot, action, $"Run repair '{action.Title}' for target '{action.Target}'?");
        if (!confirmed)
        {
            return;
        }

        await App.Instance.Session.ExecuteRepairAsync(action);
    }

    /// <summary>
    /// While WinRE is judged disabled, an attempt to uncheck the box is reverted so the advanced
    /// panel stays visible.
    /// </summary>
    private void OnAdvancedOptionsChanged(object sender, RoutedEventArgs e)
    {
        if (_advancedOptionsRequired && ShowAdvancedOptionsCheckBox.IsChecked != true)
        {
            ShowAdvancedOptionsCheckBox.IsChecked = true;
            AdvancedOptionsPanel.Visibility = Visibility.Visible;
            return;
        }

        AdvancedOptionsPanel.Visibility = ShowAdvancedOptionsCheckBox.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Shared by the advanced buttons, which are told apart by reference. Opening BitLocker
    /// settings needs no confirmation, and any sender other than the BitLocker or enable button is
    /// treated as disable.
    /// </summary>
    private async void OnRunAdvancedRepairClick(object sender, RoutedEventArgs e)
    {
        if (ReferenceEquals(sender, OpenBitLockerSettingsButton))
        {
            await App.Instance.Session.ExecuteRepairAsync(CreateOpenBitLockerSettingsAction());
            return;
        }

        var action = ReferenceEquals(sender, EnableWinReButton)
            ? CreateEnableWindowsRecoveryEnvironmentAction()
            : CreateDisableWindowsRecoveryEnvironmentAction();
        var confirmed = string.Equals(action.ActionKey, DisableWindowsRecoveryEnvironmentActionKey, StringComparison.OrdinalIgnoreCase)
            ? await KeeperDialogService.ConfirmWindowsRecoveryEnvironmentDisableAsync(XamlRoot)
            : await KeeperDialogService.ConfirmRepairAsync(
                XamlRoot,
                action,
                "Re-enable Windows Recovery Environment?");
        if (!confirmed)
        {
            return;
        }

        await App.Instance.Session.ExecuteRepairAsync(action);
    }

    /// <summary>
    /// Uses the session's sfc-scan action when the button carries one. Otherwise it builds a
    /// default scan action, so the scan can still be started without a session-provided action.
    /// </summary>
    private async void OnRunSystemScanClick(object sender, RoutedEventArgs e)
    {
        var action = sender is Button { CommandParameter: RepairActionDefinition selectedAction }
            ? selectedAction
            : new RepairActionDefinition
            {
                ActionKey = "sfc-scan",
                Target = "System",
                Title = "Scan and repair system files",
                CanExecuteLocally = true
            };

        var confirmed = await KeeperDialogService.ConfirmRepairAsync(
            XamlRoot,
            action,
            "Are you sure you want to run the System File Checker? This process can take several minutes and may require a restart.");
        if (!confirmed)
        {
            return;
        }

        await App.Instance.Session.ExecuteRepairAsync(action);
    }

    /// <summary>
    /// Takes the first non-blank paragraph, splitting on a blank line in the environment newline,
    /// CRLF or LF form. For example, "Scan done.\n\nDetails" yields "Scan done.". If that paragraph
    /// contains either no-violation phrase, a fixed short text replaces it.
    /// </summary>
    private static string BuildSystemScanSummaryText(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return "System File Checker completed.";
        }

        var summary = message
            .Split([Environment.NewLine + Environment.NewLine, "\r\n\r\n", "\n\n"], StringSplitOptions.None)
            .Select(section => section.Trim())
            .FirstOrDefault(section => !string.IsNullOrWhiteSpace(section)) ?? "System File Checker completed.";
        return summary.Contains("No integrity violations found", StringComparison.OrdinalIgnoreCase) ||
            summary.Contains("did not find any integrity violations", StringComparison.OrdinalIgnoreCase)
            ? "System File Scan - no integrity violation found"
            : summary;
    }

    /// <summary>
    /// Picks the reason in priority order: a pending scan, a failed last repair, no report yet, and
    /// otherwise success. A failed repair therefore outranks a report with no suggestions.
    /// </summary>
    private static (KeeperStatusTone Tone, string Message) BuildRepairEmptyState(
        DiagnosticReport? report,
        IReadOnlyCollection<DiagnosticFinding> findings,
        RepairActionDefinition? systemScanAction,
        RepairExecutionResult? lastRepairResult)
    {
        if (systemScanAction is not null)
        {
            return (KeeperStatusTone.Warning, "Run the System File Scan above before continuing with other repairs.");
        }

        if (lastRepairResult is not null && !lastRepairResult.Succeeded)
        {
            return (KeeperStatusTone.Error, "Last repair did not complete. Run the review again before treating this repair plan as clear.");
        }

        if (report is null)
        {
            return (KeeperStatusTone.Neutral, "No repair suggestions yet.");
        }

        return (KeeperStatusTone.Success, "Everything looks good, no repair suggested.");
    }

    /// <summary>
    /// Case-insensitive, so "SFC-SCAN" is also routed to the scan card.
    /// </summary>
    private static bool IsSystemScanRepair(RepairActionDefinition repair)
        => string.Equals(repair.ActionKey, "sfc-scan", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The BitLocker button is enabled whenever no repair is applying, whatever the status. The
    /// four cases are: not reviewed, unreadable (warning if elevation is needed, otherwise error),
    /// fully on (success), and anything else (warning).
    /// </summary>
    private void RenderBitLockerProtectionStatus(
        BitLockerProtectionSnapshot? bitLockerProtection,
        bool isApplyingRepair)
    {
        OpenBitLockerSettingsButton.IsEnabled = !isApplyingRepair;

        if (bitLockerProtection is null)
        {
            KeeperVisuals.ApplyStatus(
                BitLockerStatusIcon,
                BitLockerStatusText,
                KeeperStatusTone.Neutral,
                "BitLocker status has not been reviewed yet.");
            BitLockerDetailText.Text = "Run review to load BitLocker protection status for the Windows drive.";
            return;
        }

        if (!bitLockerProtection.IsStatusAvailable)
        {
            KeeperVisuals.ApplyStatus(
                BitLockerStatusIcon,
                BitLockerStatusText,
                bitLockerProtection.RequiresElevation ? KeeperStatusTone.Warning : KeeperStatusTone.Error,
                bitLockerProtection.RequiresElevation
                    ? "Administrator rights are required to read BitLocker status."
                    : "BitLocker status is unavailable.");
            BitLockerDetailText.Text = BuildBitLockerProtectionUnavailableText(bitLockerProtection);
            return;
        }

        // Both flags must be true. For example, a volume that is encrypted but has IsProtected
        // false is reported as a warning.
        if (bitLockerProtection is { IsProtected: true, IsEncrypted: true })
        {
            KeeperVisuals.ApplyStatus(
                BitLockerStatusIcon,
                BitLockerStatusText,
                KeeperStatusTone.Success,
                $"{FirstNonEmpty(bitLockerProtection.Volume, "Windows drive")} has BitLocker protection on.");
            BitLockerDetailText.Text = BuildBitLockerProtectionDetailText(bitLockerProtection);
            return;
        }

        KeeperVisuals.ApplyStatus(
            BitLockerStatusIcon,
            BitLockerStatusText,
            KeeperStatusTone.Warning,
            $"{FirstNonEmpty(bitLockerProtection.Volume, "Windows drive")} does not have BitLocker protection fully on.");
        BitLockerDetailText.Text = BuildBitLockerProtectionDetailText(bitLockerProtection);
    }

    /// <summary>
    /// A readable live snapshot decides the status. When it is missing or unreadable, the first
    /// successful WinRE repair in history is used instead. Enabled shows as a warning and disabled
    /// as a success, and only the opposite action's button is offered, with both off while a repair
    /// runs.
    /// </summary>
    private void RenderWindowsRecoveryEnvironmentStatus(
        RecoveryEnvironmentSnapshot? recoveryEnvironment,
        bool isApplyingRepair,
        IReadOnlyList<RepairExecutionResult> repairHistory)
    {
        var lastSuccessfulRepair = GetLatestSuccessfulWindowsRecoveryEnvironmentRepair(repairHistory);

        if (recoveryEnvironment is null)
        {
            if (lastSuccessfulRepair is not null)
            {
                RenderWindowsRecoveryEnvironmentStatusFromRepair(
                    lastSuccessfulRepair,
                    isApplyingRepair,
                    "No reagentc.exe /info review is loaded yet. Run review as Administrator to verify the current WinRE status.");
                return;
            }

            KeeperVisuals.ApplyStatus(
                WinReStatusIcon,
                WinReStatusText,
                KeeperStatusTone.Neutral,
                "WinRE status has not been reviewed yet.");
            WinReDetailText.Text = "Run review to load reagentc.exe /info status.";
            // With neither a snapshot nor any history, both buttons stay off. When the status is
            // unreadable and there is no history, both are enabled below because the state is
            // unknown.
            DisableWinReButton.IsEnabled = false;
            EnableWinReButton.IsEnabled = false;
            return;
        }

        if (!recoveryEnvironment.IsStatusAvailable)
        {
            if (lastSuccessfulRepair is not null)
            {
                RenderWindowsRecoveryEnvironmentStatusFromRepair(
                    lastSuccessfulRepair,
                    isApplyingRepair,
                    recoveryEnvironment.RequiresElevation
                        ? "reagentc.exe /info requires an elevated command prompt in this session, so this status is based on the last successful SolleTor repair."
                        : "reagentc.exe /info did not return a readable status, so this status is based on the last successful SolleTor repair.");
                return;
            }

            KeeperVisuals.ApplyStatus(
                WinReStatusIcon,
                WinReStatusText,
                recoveryEnvironment.RequiresElevation ? KeeperStatusTone.Warning : KeeperStatusTone.Error,
                recoveryEnvironment.RequiresElevation
                    ? "Administrator rights are required to read WinRE status."
                    : "WinRE status is unavailable.");
            WinReDetailText.Text = BuildWindowsRecoveryEnvironmentUnavailableText(recoveryEnvironment);
            DisableWinReButton.IsEnabled = !isApplyingRepair;
            EnableWinReButton.IsEnabled = !isApplyingRepair;
            return;
        }

        if (recoveryEnvironment.IsEnabled)
        {
            KeeperVisuals.ApplyStatus(
                WinReStatusIcon,
                WinReStatusText,
                KeeperStatusTone.Warning,
                "Windows Recovery Environment is enabled.");
            WinReDetailText.Text = BuildWindowsRecoveryEnvironmentDetailText(recoveryEnvironment);
            DisableWinReButton.IsEnabled = !isApplyingRepair;
            EnableWinReButton.IsEnabled = false;
            return;
        }

        KeeperVisuals.ApplyStatus(
            WinReStatusIcon,
            WinReStatusText,
            KeeperStatusTone.Success,
            "Windows Recovery Environment is disabled.");
        WinReDetailText.Text = BuildWindowsRecoveryEnvironmentDetailText(recoveryEnvironment);
        DisableWinReButton.IsEnabled = false;
        EnableWinReButton.IsEnabled = !isApplyingRepair;
    }

    /// <summary>
    /// Infers the state from the action key: an enable key means enabled, and any other key means
    /// disabled. The caller only passes WinRE enable or disable entries.
    /// </summary>
    private void RenderWindowsRecoveryEnvironmentStatusFromRepair(
        RepairExecutionResult repair,
        bool isApplyingRepair,
        string detail)
    {
        var isEnabled = string.Equals(repair.ActionKey, EnableWindowsRecoveryEnvironmentActionKey, StringComparison.OrdinalIgnoreCase);
        KeeperVisuals.ApplyStatus(
            WinReStatusIcon,
            WinReStatusText,
            isEnabled ? KeeperStatusTone.Warning : KeeperStatusTone.Success,
            isEnabled
                ? "Windows Recovery Environment is enabled."
                : "Windows Recovery Environment is disabled.");
        WinReDetailText.Text = string.Join(
            Environment.NewLine,
            isEnabled
                ? "Last successful SolleTor repair ran reagentc.exe /enable."
                : "Last successful SolleTor repair ran reagentc.exe /disable.",
            detail);
        DisableWinReButton.IsEnabled = !isApplyingRepair && isEnabled;
        EnableWinReButton.IsEnabled = !isApplyingRepair && !isEnabled;
    }

    /// <summary>
    /// Returns the first successful WinRE enable or disable entry in list order, so it is the most
    /// recent one only if the session lists its history newest first.
    /// </summary>
    private static RepairExecutionResult? GetLatestSuccessfulWindowsRecoveryEnvironmentRepair(
        IReadOnlyList<RepairExecutionResult> repairHistory)
        => repairHistory.FirstOrDefault(repair =>
            repair.Succeeded &&
            (string.Equals(repair.ActionKey, DisableWindowsRecoveryEnvironmentActionKey, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(repair.ActionKey, EnableWindowsRecoveryEnvironmentActionKey, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// A readable snapshot decides through its IsEnabled flag. Otherwise the result is true only
    /// when the history fallback finds a disable entry, so an empty history gives false.
    /// </summary>
    private static bool IsWindowsRecoveryEnvironmentDisabled(
        RecoveryEnvironmentSnapshot? recoveryEnvironment,
        IReadOnlyList<RepairExecutionResult> repairHistory)
    {
        if (recoveryEnvironment?.IsStatusAvailable == true)
        {
            return !recoveryEnvironment.IsEnabled;
        }

        return string.Equals(
            GetLatestSuccessfulWindowsRecoveryEnvironmentRepair(repairHistory)?.ActionKey,
            DisableWindowsRecoveryEnvironmentActionKey,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checked in order: the elevation message, then the snapshot's own error text, then a generic
    /// message.
    /// </summary>
    private static string BuildWindowsRecoveryEnvironmentUnavailableText(RecoveryEnvironmentSnapshot recoveryEnvironment)
    {
        if (recoveryEnvironment.RequiresElevation)
        {
            return "reagentc.exe /info returned Operation failed: 5 because it needs an elevated command prompt. Restart SolleTor Keeper as Administrator to verify the current WinRE status.";
        }

        if (!string.IsNullOrWhiteSpace(recoveryEnvironment.Error))
        {
            return recoveryEnvironment.Error;
        }

        return "reagentc.exe /info did not return a recognizable Windows RE status.";
    }

    /// <summary>
    /// Produces one status line, plus a "Location:" line when a location is present.
    /// </summary>
    private static string BuildWindowsRecoveryEnvironmentDetailText(RecoveryEnvironmentSnapshot recoveryEnvironment)
    {
        var statusLine = "reagentc.exe /info status: " + recoveryEnvironment.StatusText;
        return string.IsNullOrWhiteSpace(recoveryEnvironment.Location)
            ? statusLine
            : statusLine + Environment.NewLine + "Location: " + recoveryEnvironment.Location;
    }

    /// <summary>
    /// Built locally rather than taken from the report, so the WinRE buttons work even when the
    /// repair plan offers no such action.
    /// </summary>
    private static RepairActionDefinition CreateDisableWindowsRecoveryEnvironmentAction()
        => new()
        {
            ActionKey = DisableWindowsRecoveryEnvironmentActionKey,
            Target = "WindowsRecoveryEnvironment",
            Title = "Disable Windows Recovery Environment",
            Description = "Run reagentc.exe /disable to remove easy built-in access to Windows Recovery Environment and recovery command prompt.",
            CanExecuteLocally = true
        };

    private static RepairActionDefinition CreateEnableWindowsRecoveryEnvironmentAction()
        => new()
        {
            ActionKey = EnableWindowsRecoveryEnvironmentActionKey,
            Target = "WindowsRecoveryEnvironment",
            Title = "Enable Windows Recovery Environment",
            Description = "Run reagentc.exe /enable to restore built-in Windows recovery and Advanced startup flows.",
            CanExecuteLocally = true
        };

    private static string BuildBitLockerProtectionUnavailableText(BitLockerProtectionSnapshot bitLockerProtection)
    {
        if (bitLockerProtection.RequiresElevation)
        {
            return "Restart SolleTor Keeper as Administrator to verify BitLocker protection status.";
        }

        if (!string.IsNullOrWhiteSpace(bitLockerProtection.Error))
        {
            return bitLockerProtection.Error;
        }

        return "Windows did not return a readable BitLocker protection status.";
    }

    /// <summary>
    /// Always includes the volume, protection and encryption lines, and adds a fourth line with the
    /// percentage only when a value is present.
    /// </summary>
    private static string BuildBitLockerProtectionDetailText(BitLockerProtectionSnapshot bitLockerProtection)
    {
        var lines = new List<string>
        {
            "Volume: " + FirstNonEmpty(bitLockerProtection.Volume, "Windows drive"),
            "Protection: " + bitLockerProtection.ProtectionStatus,
            "Encryption: " + bitLockerProtection.ConversionStatus
        };

        if (bitLockerProtection.EncryptionPercentage.HasValue)
        {
            lines.Add($"Encrypted: {bitLockerProtection.EncryptionPercentage.Value}%");
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Built locally like the WinRE actions; it is executed without a confirmation dialog.
    /// </summary>
    private static RepairActionDefinition CreateOpenBitLockerSettingsAction()
        => new()
        {
            ActionKey = OpenBitLockerSettingsActionKey,
            Target = "BitLocker",
            Title = "Open BitLocker settings",
            Description = "Open Windows BitLocker Drive Encryption so the parent can turn on drive protection and save the recovery key.",
            CanExecuteLocally = true
        };

    /// <summary>
    /// Returns the first argument that is not null or whitespace, or an empty string if none
    /// qualifies.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
}
