/*
 * Renders the current review state held by the app-wide session: refresh and error status,
 * prioritized findings, service and file health, and an editable list of local accounts that can
 * be marked as watched. On load the page subscribes to the session's StateChanged event and
 * renders once. If no report exists yet and the process is elevated, it also starts a refresh.
 * StateChanged may arrive off the UI thread, so it is marshalled through the DispatcherQueue
 * before Render runs. Render rebuilds every control from session state. Checkbox edits in the
 * account list flow back to the session, except while Render itself is repopulating the list.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using SolleTor.Keeper.App.Models;
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Windows;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SolleTor.Keeper.App.Views;

public sealed partial class OverviewPage : Page
{
    /// <summary>
    /// True only while Render assigns the account list and forces layout. OnChildWatchedChanged
    /// uses it to ignore checkbox events raised by data binding instead of by the user.
    /// </summary>
    private bool _isRendering;

    public OverviewPage()
    {
        InitializeComponent();
        // The handlers are paired. Without OnUnloaded the session would keep a reference to this
        // page and keep rendering into it after navigation.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        App.Instance.Session.StateChanged += OnSessionStateChanged;
        Render();

        // An automatic refresh happens only on a first visit with no report and only when
        // elevated. Without elevation, Render opens AdminInfoBar instead, and the user can still
        // press Refresh.
        if (App.Instance.Session.CurrentReport is null && IsCurrentProcessElevated())
        {
            await App.Instance.Session.RefreshAsync();
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        App.Instance.Session.StateChanged -= OnSessionStateChanged;
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        // Render disables the Refresh button while session.IsRefreshing is true.
        await App.Instance.Session.RefreshAsync();
    }

    private void OnRestartAsAdminClick(object sender, RoutedEventArgs e)
    {
        // MainModule can be null, and FileName can be blank. In either case the click does
        // nothing.
        var executablePath = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return;
        }

        try
        {
            // The "runas" verb only takes effect through shell execution, so UseShellExecute must
            // be true. Starting the process triggers the UAC elevation prompt for the same
            // executable.
            Process.Start(new ProcessStartInfo(executablePath)
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            // This instance exits only after Process.Start returns without throwing. A declined
            // prompt throws Win32Exception, so the current window stays open.
            App.Instance.Exit();
        }
        catch (Win32Exception)
        {
            // Cancelled UAC or failed elevation; stay on current page.
        }
    }

    private void OnSessionStateChanged(object? sender, EventArgs e)
    {
        // When called from a background thread, Render is queued on the page's UI dispatcher. The
        // return value of TryEnqueue is ignored.
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(Render);
            return;
        }

        Render();
    }

    private void Render()
    {
        var session = App.Instance.Session;
        var report = session.CurrentReport;
        // Progress and error state are applied first, so they still update when the refresh branch
        // below returns early.
        RefreshButton.IsEnabled = !session.IsRefreshing;
        RefreshProgressRing.IsActive = session.IsRefreshing;
        // A general session error takes precedence over an event-review error. If both are blank,
        // the InfoBar closes.
        var errorMessage = !string.IsNullOrWhiteSpace(session.LastError)
            ? session.LastError
            : session.LastWindowsEventReviewError;
        StatusInfoBar.IsOpen = !string.IsNullOrWhiteSpace(errorMessage);
        StatusInfoBar.Message = errorMessage;
        WindowsEventsProgressPanel.Visibility = session.IsReviewingWindowsEvents ? Visibility.Visible : Visibility.Collapsed;
        WindowsEventsProgressRing.IsActive = session.IsReviewingWindowsEvents;
        // For example, a progress value of 42.6 rounds to 43, giving "<text> (43%)". With no
        // progress text, a fixed message is shown and the percentage is omitted.
        WindowsEventsProgressText.Text = string.IsNullOrWhiteSpace(session.WindowsEventReviewProgressText)
            ? "Reviewing Windows event history..."
            : $"{session.WindowsEventReviewProgressText} ({Math.Round(session.WindowsEventReviewProgressValue):0}%)";
        // During a refresh that already has a previous report, only the header changes. The rest
        // of the page, including the account checkboxes, keeps showing the previous result.
        if (session.IsRefreshing && report is not null)
        {
            HeaderStatusText.Text = "Reviewing SolleTor Keeper settings...";
            return;
        }

        var identity = WindowsIdentity.GetCurrent();
        var isElevated = IsCurrentProcessElevated();
        AdminInfoBar.IsOpen = !isElevated;
        // Only findings with a locally executable repair and a Warning, Error or Critical severity
        // count as priority. They drive the headline, counts, tones and attention links.
        var reviewFindings = report is null
            ? new List<DiagnosticFinding>()
            : report.Findings.Where(IsReviewPriorityFinding).ToList();
        var repairActionCount = session.LocalRepairActions.Count;

        if (report is not null)
        {
            var currentUserShortName = identity.Name;
            if (currentUserShortName.Contains('\\'))
            {
                currentUserShortName = currentUserShortName.Split('\\').Last();
            }

            // Rows are enabled local users other than the signed-in account. The nickname is
            // looked up by trimmed SID and falls back to UserName when the SID is blank, missing
            // from the map, or mapped to a blank nickname.
            var accountRows = report.Snapshot.Accounts.LocalUsers
                .Where(u => u.IsEnabled)
                .Where(u => !string.Equals(u.UserName, currentUserShortName, StringComparison.OrdinalIgnoreCase))
                .Select(u => new KeeperAccountViewModel
                {
                    UserName = u.UserName,
                    DisplayName = u.DisplayName ?? string.Empty,
                    Sid = u.Sid ?? string.Empty,
                    IsAdministrator = u.IsAdministrator,
                    IsWatched = session.GetAccountRole(u.UserName, u.Sid) == KeeperAccountRole.WatchedChild,
                    Nickname = !string.IsNullOrWhiteSpace(u.Sid) && session.WatchedAccountNicknames.TryGetValue(u.Sid.Trim(), out var existingNickname) && !string.IsNullOrWhiteSpace(existingNickname) ? existingNickname : u.UserName
                })
                .ToList();

            // Assigning ItemsSource and calling UpdateLayout generates the item containers. Their
            // bound checkboxes may raise OnChildWatchedChanged, and the flag makes those calls
            // skip writing back to the session. The finally block clears the flag even if layout
            // throws.
            try
            {
                _isRendering = true;
                ChildAccountList.ItemsSource = accountRows;
                ChildAccountList.UpdateLayout();
            }
            finally
            {
                _isRendering = false;
            }

            var attentionItems = new List<object>();

            // The repair entry always comes first. One action gives "1 action", and three give "3
            // actions".
            if (repairActionCount > 0)
            {
                attentionItems.Add(new
                {
                    Label = $"Open repair plan ({repairActionCount} action{(repairActionCount == 1 ? string.Empty : "s")})",
                    Tag = "repair",
                });
            }

            // Each distinct finding category appears once, compared case-insensitively, and the
            // list is sorted alphabetically. The Tag carries the category name that the link
            // handler routes on.
            attentionItems.AddRange(reviewFindings
                .Select(f => f.Category.ToString())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                .Select(c => (object)new { Label = "View " + c + " details", Tag = c }));

            // An empty attention list is cleared and collapsed rather than left showing stale
            // items from an earlier render.
            if (attentionItems.Count > 0)
            {
                NeedsAttentionList.ItemsSource = attentionItems;
                NeedsAttentionList.Visibility = Visibility.Visible;
            }
            else
            {
                NeedsAttentionList.ItemsSource = null;
                NeedsAttentionList.Visibility = Visibility.Collapsed;
            }
        }

        // With no report, every summary field is reset to neutral placeholders, and the method
        // returns before any report data is read.
        if (report is null)
        {
            HeaderStatusText.Text = session.IsRefreshing ? "Reviewing SolleTor Keeper settings..." : "Ready to review this computer.";
            ApplyResultStatus(KeeperStatusTone.Neutral, session.IsRefreshing ? "Reviewing..." : "No review yet", "No review result is available yet.");
            HeadlineDescriptionText.Visibility = Visibility.Collapsed;
            CapturedAtText.Text = string.Empty;
            ArchiveStatusText.Text = string.Empty;
            ArchivePathText.Text = string.Empty;
            ArchivePathText.Visibility = Visibility.Collapsed;
            KeeperVisuals.ApplyStatus(ServiceStatusIcon, ServiceStatusText, KeeperStatusTone.Neutral, "No service state is available yet.");
            KeeperVisuals.ApplyStatus(KeeperServiceStatusIcon, KeeperServiceStatusText, KeeperStatusTone.Neutral, "No SolleTor Keeper services state is available yet.");
            KeeperServiceDetailText.Text = string.Empty;
            FileHealthText.Text = string.Empty;
            return;
        }

        // While the event review is still running, the header drops the priority count, which
        // could still change.
        HeaderStatusText.Text = session.IsReviewingWindowsEvents
            ? $"Last refresh {report.Snapshot.CapturedAtUtc.LocalDateTime:g}. Windows event review is still running."
            : $"Last refresh {report.Snapshot.CapturedAtUtc.LocalDateTime:g}. {reviewFindings.Count} priority item(s) need attention.";
        ApplyResultStatus(GetReviewStatusTone(reviewFindings), BuildReviewHeadline(reviewFindings), BuildReviewCountsText(reviewFindings));
        HeadlineDescriptionText.Text = BuildReviewHeadlineDescription(reviewFindings);
        HeadlineDescriptionText.Visibility = string.IsNullOrWhiteSpace(HeadlineDescriptionText.Text) ? Visibility.Collapsed : Visibility.Visible;

        CapturedAtText.Text = $"Reviewed {report.Snapshot.CapturedAtUtc.LocalDateTime:g}";
        // An archive error overrides everything else. Otherwise the text depends on whether a
        // saved report path exists, and the path line is shown only when it is non-blank.
        ArchiveStatusText.Text = string.IsNullOrWhiteSpace(session.LastArchiveError)
            ? string.IsNullOrWhiteSpace(session.LastArchivedReportPath)
                ? "No technical report has been saved yet."
                : "Technical report saved locally for later review."
            : $"Technical report warning: {session.LastArchiveError}";
        ArchivePathText.Text = session.LastArchivedReportPath;
        ArchivePathText.Visibility = string.IsNullOrWhiteSpace(session.LastArchivedReportPath)
            ? Visibility.Collapsed
            : Visibility.Visible;

        var familySafety = report.Snapshot.FamilySafety;
        var wpcsvc = familySafety.ParentalControlsService;
        var monitorService = report.Snapshot.MonitorService;
        var keeperService = familySafety.CompanionService;
        // The Family Safety service is always shown with the neutral tone, whatever its state.
        // Only the text varies.
        KeeperVisuals.ApplyStatus(ServiceStatusIcon, ServiceStatusText, GetFamilySafetyServiceTone(wpcsvc), BuildFamilySafetyServiceStatusText(wpcsvc));
        KeeperVisuals.ApplyStatus(KeeperServiceStatusIcon, KeeperServiceStatusText, GetKeeperServicesTone(monitorService, keeperService), BuildKeeperServicesStatusText(monitorService, keeperService));
        KeeperServiceDetailText.Text = BuildKeeperServicesDetailText(monitorService, keeperService);

        var scheduledTaskCount = familySafety.ScheduledTasks.Count;
        var systemFileCount = familySafety.SystemFiles.Count(v => v.Exists);
        // Counts events whose ID is one of the six listed values, and reports that number as
        // administrator-rights changes.
        var administratorEventCount = report.Snapshot.SystemLogs.Events.Count(e =>
            e.EventId is 4728 or 4729 or 4732 or 4733 or 4756 or 4757);

        // The scheduled-task line always uses a fixed denominator of 2. On each event line, an
        // event-review error takes precedence over the still-running state, which takes precedence
        // over the final count.
        FileHealthText.Text = string.Join(Environment.NewLine, new[]
        {
            $"Scheduled safety tasks found: {scheduledTaskCount}/2",
            $"Windows Family Safety files present: {systemFileCount}/{familySafety.SystemFiles.Count}",
            "Windows Family Safety record: " + (familySafety.ParentalControlsRegistryKeyExists ? "present" : "missing"),
            !string.IsNullOrWhiteSpace(session.LastWindowsEventReviewError)
                ? "Recent Windows events reviewed: event review stopped"
                : session.IsReviewingWindowsEvents
                    ? "Recent Windows events reviewed: still running"
                    : $"Recent Windows events reviewed: {report.Snapshot.SystemLogs.Events.Count}",
            !string.IsNullOrWhiteSpace(session.LastWindowsEventReviewError)
                ? "Administrator-rights change events found: unavailable"
                : session.IsReviewingWindowsEvents
                    ? "Administrator-rights change events found: pending"
                    : $"Administrator-rights change events found: {administratorEventCount}",
        });
    }

    private void OnChildWatchedChanged(object? sender, RoutedEventArgs e)
    {
        if (sender is CheckBox check && check.DataContext is KeeperAccountViewModel viewModel)
        {
            // The view model always mirrors the checkbox, even during Render, so the rows stay
            // consistent with what is displayed.
            viewModel.IsWatched = check.IsChecked == true;
        }

        if (_isRendering)
        {
            return;
        }

        // The whole current set of watched rows is sent to the session, not just the changed row.
        // Unchecking an account therefore removes it from the set.
        if (ChildAccountList.ItemsSource is IEnumerable<KeeperAccountViewModel> accounts)
        {
            App.Instance.Session.SetWatchedChildAccounts(accounts
                .Where(account => account.IsWatched)
                .Select(account => (account.UserName, account.Sid, account.Nickname)));
        }
    }

    private static bool IsCurrentProcessElevated()
    {
        // Reports whether the process token is in the built-in Administrators role. The identity
        // is disposed after the check.
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Findings with Info-level severity, or with no repair that can run locally, never reach the
    /// overview.
    /// </summary>
    private static bool IsReviewPriorityFinding(DiagnosticFinding finding)
    {
        if (!HasGuidedAction(finding))
        {
            return false;
        }

        return finding.Severity is FindingSeverity.Warning or FindingSeverity.Error or FindingSeverity.Critical;
    }

    private static bool HasGuidedAction(DiagnosticFinding finding)
    {
        return finding.SuggestedRepairs.Any(repair => repair.CanExecuteLocally);
    }

    /// <summary>
    /// Precedence is Critical, then Error, then no warnings ("intact"), then warnings. An empty
    /// list yields the intact headline.
    /// </summary>
    private static string BuildReviewHeadline(IReadOnlyCollection<DiagnosticFinding> reviewFindings)
    {
        if (reviewFindings.Any(f => f.Severity == FindingSeverity.Critical))
        {
            return "SolleTor Keeper can be bypassed";
        }

        if (reviewFindings.Any(f => f.Severity == FindingSeverity.Error))
        {
            return "SolleTor Keeper components need repair";
        }

        if (!reviewFindings.Any(f => f.Severity == FindingSeverity.Warning))
        {
            return "SolleTor Keeper baseline looks intact";
        }

        return "SolleTor Keeper needs attention";
    }

    /// <summary>
    /// Takes the first Error or Critical finding in list order, not the most severe one. For
    /// example, [Error A, Critical B] gives A's summary. If none exists the result is empty, which
    /// collapses the description.
    /// </summary>
    private static string BuildReviewHeadlineDescription(IReadOnlyList<DiagnosticFinding> reviewFindings)
    {
        return reviewFindings
            .FirstOrDefault(f => f.Severity is FindingSeverity.Error or FindingSeverity.Critical)?.Summary
            ?? string.Empty;
    }

    private static string BuildReviewCountsText(IReadOnlyCollection<DiagnosticFinding> reviewFindings)
    {
        // With no priority items, a fixed sentence replaces the breakdown.
        if (reviewFindings.Count == 0)
        {
            return "No priority review items need attention.";
        }

        var criticalCount = reviewFindings.Count(f => f.Severity == FindingSeverity.Critical);
        var errorCount = reviewFindings.Count(f => f.Severity == FindingSeverity.Error);
        var warningCount = reviewFindings.Count(f => f.Severity == FindingSeverity.Warning);

        // Every priority finding is Warning, Error or Critical, so the three counts add up to the
        // total. For example, one critical and two warnings give "3 priority item(s) need
        // attention: 1 critical, 0 error, 2 warning."
        return $"{reviewFindings.Count} priority item(s) need attention: {criticalCount} critical, {errorCount} error, {warningCount} warning.";
    }

    private void ApplyResultStatus(KeeperStatusTone tone, string headline, string countsText)
    {
        // The headline icon, headline text and counts text share one tone colour.
        KeeperVisuals.ApplyStatus(ResultStatusIcon, HeadlineText, tone, headline);
        CountsText.Foreground = KeeperVisuals.GetStatusBrush(tone);
        CountsText.Text = countsText;
    }

    private static KeeperStatusTone GetReviewStatusTone(IReadOnlyCollection<DiagnosticFinding> reviewFindings)
    {
        // Critical is folded into the Error tone. No warnings means Success, and anything else
        // means Warning.
        if (reviewFindings.Any(f => f.Severity is FindingSeverity.Error or FindingSeverity.Critical))
        {
            return KeeperStatusTone.Error;
        }

        if (!reviewFindings.Any(f => f.Severity == FindingSeverity.Warning))
        {
            return KeeperStatusTone.Success;
        }

        return KeeperStatusTone.Warning;
    }

    private static KeeperStatusTone GetFamilySafetyServiceTone(ServiceSnapshot service)
    {
        return KeeperStatusTone.Neutral;
    }

    private static KeeperStatusTone GetKeeperServiceTone(ServiceSnapshot service)
    {
        // Success requires the service to be both installed and reporting Running. Any other state
        // gives Warning.
        return service.IsInstalled && IsServiceRunning(service)
            ? KeeperStatusTone.Success
            : KeeperStatusTone.Warning;
    }

    private static KeeperStatusTone GetKeeperServicesTone(ServiceSnapshot monitorService, ServiceSnapshot keeperService)
    {
        // The main monitor service must also start automatically. The restore service only needs
        // to be installed and running.
        return IsKeeperServiceReady(monitorService, requireAutomaticStartup: true)
            && IsKeeperServiceReady(keeperService, requireAutomaticStartup: false)
                ? KeeperStatusTone.Success
                : KeeperStatusTone.Warning;
    }

    private static string BuildKeeperServicesStatusText(ServiceSnapshot monitorService, ServiceSnapshot keeperService)
    {
        // This applies the same readiness test as GetKeeperServicesTone, so the text and tone
        // always agree.
        return IsKeeperServiceReady(monitorService, requireAutomaticStartup: true)
            && IsKeeperServiceReady(keeperService, requireAutomaticStartup: false)
                ? "SolleTor Keeper services are running."
                : "SolleTor Keeper services need attention.";
    }

    private static string BuildKeeperServicesDetailText(ServiceSnapshot monitorService, ServiceSnapshot keeperService)
    {
        // Produces two lines. Only the main service line includes the startup mode.
        return string.Join(Environment.NewLine, new[]
        {
            BuildKeeperServiceLine("Main service", monitorService, includeStartup: true),
            BuildKeeperServiceLine("Safety restore service", keeperService, includeStartup: false),
        });
    }

    /// <summary>
    /// For example, Status "Stopped" and StartMode "Manual" with includeStartup give "Main service:
    /// stopped; startup: Manual."
    /// </summary>
    private static string BuildKeeperServiceLine(string label, ServiceSnapshot service, bool includeStartup)
    {
        if (!service.IsInstalled)
        {
            return $"{label}: not installed.";
        }

        // Any non-running status is lowercased. A null status becomes "unknown".
        var status = IsServiceRunning(service) ? "running" : (service.Status ?? "unknown").ToLowerInvariant();
        return includeStartup
            ? $"{label}: {status}; startup: {service.StartMode ?? "unknown"}."
            : $"{label}: {status}.";
    }

    private static bool IsKeeperServiceReady(ServiceSnapshot service, bool requireAutomaticStartup)
    {
        // Requires installed and Running. When requireAutomaticStartup is true, the start mode
        // must also match one of the accepted automatic spellings.
        return service.IsInstalled
            && IsServiceRunning(service)
            && (!requireAutomaticStartup || IsExpectedAutomaticStartMode(service.StartMode));
    }

    private static string BuildFamilySafetyServiceStatusText(ServiceSnapshot service)
    {
        // The checks run in order: not installed, then disabled, then running with automatic
        // startup, then running, then any other state. Disabled is reported before the running
        // state is looked at.
        if (!service.IsInstalled)
        {
            return "Windows Family Safety service is not installed. This is optional if SolleTor Keeper is your primary parental control.";
        }

        if (string.Equals(service.StartMode, "Disabled", StringComparison.OrdinalIgnoreCase))
        {
            return "Windows Family Safety service is turned off. This is optional if SolleTor Keeper is your primary parental control.";
        }

        var status = service.Status ?? "Unknown";
        var startMode = service.StartMode ?? "Unknown";

        if (IsServiceRunning(service) && IsExpectedAutomaticStartMode(service.StartMode))
        {
            return $"Windows Family Safety service is running ({startMode} startup). SolleTor Keeper does not require it.";
        }

        if (IsServiceRunning(service))
        {
            return $"Windows Family Safety service is running ({startMode} startup). Keep it on only if you still use Windows Family Safety.";
        }

        // Reached for installed, non-disabled services that are not running. The raw status and
        // start mode are shown, with "Unknown" for nulls.
        return $"Windows Family Safety service is {status} ({startMode} startup). This is optional for SolleTor Keeper.";
    }

    private static string BuildKeeperServiceStatusText(ServiceSnapshot service)
    {
        // Not installed and not running produce different messages. Only a status of exactly
        // "Running", ignoring case, counts as running.
        if (!service.IsInstalled)
        {
            return "SolleTor Keeper RS is not installed.";
        }

        var status = service.Status ?? "Unknown";
        if (!IsServiceRunning(service))
        {
            return $"SolleTor Keeper RS is {status}.";
        }

        return "SolleTor Keeper RS is running.";
    }

    private static string BuildServiceDetailText(ServiceSnapshot service)
    {
        // The startup mode falls back to "Unknown". The executable line is added only when a file
        // name can be extracted from the binary path.
        var details = $"Service: {service.ServiceName} | Startup: {service.StartMode ?? "Unknown"}";
        var executableName = GetExecutableName(service.BinaryPath);
        if (!string.IsNullOrWhiteSpace(executableName))
        {
            details = details + Environment.NewLine + $"Executable: {executableName}";
        }

        return details;
    }

    private static string GetExecutableName(string binaryPath)
    {
        if (string.IsNullOrWhiteSpace(binaryPath))
        {
            return string.Empty;
        }

        var value = binaryPath.Trim();
        if (value.Length == 0)
        {
            return string.Empty;
        }

        // A quoted path uses the text between the first pair of quotes. For example, "C:\Program
        // Files\X\svc.exe" -k gives svc.exe. An empty pair of quotes falls through to the split
        // below.
        if (value[0] == '"')
        {
            var secondQuote = value.IndexOf('"', 1);
            if (secondQuote > 1)
            {
                return Path.GetFileName(value.Substring(1, secondQuote - 1));
            }
        }

        // For an unquoted path the first space-separated token is used, so C:\Windows\svc.exe -k
        // gives svc.exe. An unquoted path containing spaces is cut at its first space.
        var firstToken = value.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        return Path.GetFileName(firstToken.Trim('"'));
    }

    private static bool IsServiceRunning(ServiceSnapshot service)
    {
        // A null status compares unequal, so it counts as not running.
        return string.Equals(service.Status, "Running", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsExpectedAutomaticStartMode(string? startMode)
    {
        // Three spellings of automatic startup are accepted, ignoring case. Null or any other
        // value, such as "Manual", does not match.
        return string.Equals(startMode, "Automatic", StringComparison.OrdinalIgnoreCase)
               || string.Equals(startMode, "Auto", StringComparison.OrdinalIgnoreCase)
               || string.Equals(startMode, "Auto Start", StringComparison.OrdinalIgnoreCase);
    }

    private void OnNeedsAttentionLinkClick(object sender, RoutedEventArgs e)
    {
        // Routing order: "repair" goes to the repair page, "Accounts" to the accounts page, the
        // four service-related categories to the services page, and anything else to the findings
        // page. Category names match the enum names produced in Render.
        if (sender is HyperlinkButton button && button.CommandParameter is string category)
        {
            if (string.Equals(category, "repair", StringComparison.OrdinalIgnoreCase))
            {
                // If the window content is not a Frame hosting ShellPage, this branch does not
                // return. Control then falls through to the checks below, which look for the same
                // shell and likewise do nothing.
                if ((App.Instance.MainWindow.Content as Frame)?.Content is ShellPage shell)
                {
                    shell.SelectMenuItem("repair");
                    return;
                }
            }

            if (string.Equals(category, "Accounts", StringComparison.OrdinalIgnoreCase))
            {
                if ((App.Instance.MainWindow.Content as Frame)?.Content is ShellPage accountsShell)
                {
                    accountsShell.SelectMenuItem("accounts");
                    return;
                }
            }

            if (string.Equals(category, "Services", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(category, "FamilySafety", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(category, "SystemFiles", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(category, "ScheduledTasks", StringComparison.OrdinalIgnoreCase))
            {
                if ((App.Instance.MainWindow.Content as Frame)?.Content is ShellPage shell)
                {
                    shell.SelectMenuItem("services");
                }
            }
            else
            {
                if ((App.Instance.MainWindow.Content as Frame)?.Content is ShellPage shell)
                {
                    shell.SelectMenuItem("findings");
                }
            }
        }
    }
}
