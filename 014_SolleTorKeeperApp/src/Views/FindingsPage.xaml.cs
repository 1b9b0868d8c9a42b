/*
 * Shows the current session report's findings as filterable, expandable cards and runs suggested
 * repairs from them. Render reads the session, turns each finding into a KeeperFindingViewModel
 * with display text, and stores the full list. ApplyFilters then narrows that list using the
 * severity and category checkboxes. The page subscribes to the session's StateChanged only while
 * loaded and re-renders on each change, switching to the UI thread when needed. Repair buttons
 * either prompt for a password or ask for confirmation before handing the action to the session.
 */
using static System.Environment;
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.App.Models;
using SolleTor.Keeper.App.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SolleTor.Keeper.App.Views;

public sealed partial class FindingsPage : Page
{
    /// <summary>
    /// Unfiltered view models from the last Render. It starts empty so ApplyFilters and the
    /// expand/collapse handlers work before any report exists.
    /// </summary>
    private IReadOnlyList<KeeperFindingViewModel> _allFindings = [];

    public FindingsPage()
    {
        InitializeComponent();
        // The session subscription is tied to Loaded/Unloaded rather than the constructor, so the
        // long-lived session holds no handler for a page that is not shown.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        App.Instance.Session.StateChanged += OnSessionStateChanged;
        Render();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        App.Instance.Session.StateChanged -= OnSessionStateChanged;
    }

    /// <summary>
    /// StateChanged may be raised off the UI thread. In that case Render is queued on the page's
    /// DispatcherQueue, because it touches controls.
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

    private void Render()
    {
        var session = App.Instance.Session;
        WindowsEventsProgressPanel.Visibility = session.IsReviewingWindowsEvents
            ? Visibility.Visible
            : Visibility.Collapsed;
        WindowsEventsProgressRing.IsActive = session.IsReviewingWindowsEvents;
        // The percentage is rounded and printed without decimals. For example, 42.6 gives "(43%)".
        // A blank progress text falls back to a generic message with no percentage.
        WindowsEventsProgressText.Text = string.IsNullOrWhiteSpace(session.WindowsEventReviewProgressText)
            ? "Reviewing Windows event history..."
            : $"{session.WindowsEventReviewProgressText} ({Math.Round(session.WindowsEventReviewProgressValue):0}%)";

        // New view models are built on every render, so per-card state such as IsExpanded is not
        // carried over from an earlier render. A missing report yields an empty list.
        _allFindings = (session.CurrentReport?.Findings ?? [])
            .Select(finding => new KeeperFindingViewModel
            {
                Id = finding.Id,
                Title = finding.Title,
                Summary = finding.Summary,
                SeverityKey = finding.Severity.ToString(),
                SeverityLabel = BuildSeverityLabel(finding.Severity),
                SeverityDescription = BuildSeverityDescription(finding.Severity),
                CategoryKey = finding.Category.ToString(),
                CategoryLabel = BuildCategoryLabel(finding.Category),
                ActionIntro = BuildActionIntro(finding),
                DetailText = BuildDetailText(finding),
                AccentBrush = KeeperVisuals.GetFindingBrush(finding.Severity),
                Evidence = finding.Evidence,
                SuggestedRepairs = finding.SuggestedRepairs
            })
            .ToList();

        ApplyFilters();
    }

    private void ApplyFilters()
    {
        // Filter handlers can run while these named elements are still null. In that case
        // filtering is skipped, and the next call does the work.
        if (FindingsList is null || EmptyStateText is null)
        {
            return;
        }

        // With nothing loaded, the list is hidden and ItemsSource is cleared. The message depends
        // on whether the event review is still running.
        if (_allFindings.Count == 0)
        {
            FindingsList.ItemsSource = null;
            EmptyStateText.Visibility = Visibility.Visible;
            EmptyStateText.Text = App.Instance.Session.IsReviewingWindowsEvents
                ? "No findings are loaded yet. Windows event review is still running."
                : "No findings match the current filter or none are loaded.";
            FindingsList.Visibility = Visibility.Collapsed;
            return;
        }

        // Keys come from the enum's ToString in Render and are matched case-insensitively against
        // these literals. A severity outside these four names can never pass.
        var allowedSeverities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (SevInfoFilter?.IsChecked == true)
        {
            allowedSeverities.Add("Informational");
        }

        if (SevWarnFilter?.IsChecked == true)
        {
            allowedSeverities.Add("Warning");
        }

        if (SevErrorFilter?.IsChecked == true)
        {
            allowedSeverities.Add("Error");
        }

        if (SevCritFilter?.IsChecked == true)
        {
            allowedSeverities.Add("Critical");
        }

        // Findings in a category that has no checkbox here always pass the category filter.
        // Unchecking every severity box leaves the list empty.
        var allowedCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var filterableCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Accounts", "FamilySafety", "Security", "Services" };
        if (CatAccountsFilter?.IsChecked == true)
        {
            allowedCategories.Add("Accounts");
        }

        if (CatFamilySafetyFilter?.IsChecked == true)
        {
            allowedCategories.Add("FamilySafety");
        }

        if (CatSecurityFilter?.IsChecked == true)
        {
            allowedCategories.Add("Security");
        }

        if (CatServicesFilter?.IsChecked == true)
        {
            allowedCategories.Add("Services");
        }

        // Example: a Warning finding in Startup is shown only if SevWarnFilter is checked, since
        // Startup is not in filterableCategories. A Warning in Accounts also needs
        // CatAccountsFilter checked.
        var filtered = _allFindings
            .Where(f => allowedSeverities.Contains(f.SeverityKey)
                && (allowedCategories.Contains(f.CategoryKey) || !filterableCategories.Contains(f.CategoryKey)))
            .ToList();

        FindingsList.ItemsSource = filtered;
        EmptyStateText.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The fallback message is set even when the list is non-empty. It is harmless then,
        // because the text is collapsed.
        EmptyStateText.Text = filtered.Count == 0 && App.Instance.Session.IsReviewingWindowsEvents
            ? "No findings match the current filter yet. Windows event review is still running."
            : "No findings match the current filter or none are loaded.";
        FindingsList.Visibility = filtered.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnFilterChanged(object sender, RoutedEventArgs e)
    {
        ApplyFilters();
    }

    private void OnExpandAllClick(object sender, RoutedEventArgs e)
    {
        // When filters are active, only the findings currently shown are expanded. ItemsSource is
        // null only when nothing is loaded, so the fallback is the empty full list.
        foreach (var item in (FindingsList.ItemsSource as IEnumerable<KeeperFindingViewModel>) ?? _allFindings)
        {
            item.IsExpanded = true;
        }
    }

    private void OnCollapseAllClick(object sender, RoutedEventArgs e)
    {
        foreach (var item in (FindingsList.ItemsSource as IEnumerable<KeeperFindingViewModel>) ?? _allFindings)
        {
            item.IsExpanded = false;
            // Collapsing also closes the inner details section, so re-expanding a card shows it
            // folded.
            item.AreDetailsExpanded = false;
        }
    }

    private async void OnRunRepairClick(object sender, RoutedEventArgs e)
    {
        // Only buttons whose CommandParameter is a RepairActionDefinition can start a repair. Any
        // other sender is ignored.
        if (sender is not Button { CommandParameter: RepairActionDefinition action })
        {
            return;
        }

        // The password action skips the generic confirmation. The dialog serves as confirmation,
        // and a null or empty password means the user backed out.
        if (string.Equals(action.ActionKey, "set-local-account-password", StringComparison.OrdinalIgnoreCase))
        {
            var password = await KeeperDialogService.PromptForLocalAccountPasswordAsync(XamlRoot, action.Target);
            if (string.IsNullOrEmpty(password))
            {
                return;
            }

            var result = await App.Instance.Session.SetLocalAccountPasswordAsync(action.Target, password);
            // A null result shows no dialog. Any feedback in that case comes from the session
            // itself.
            if (result is not null)
            {
                await KeeperDialogService.ShowRepairResultAsync(XamlRoot, result);
            }

            return;
        }

        // Every other action needs an explicit yes before ExecuteRepairAsync runs. No result
        // dialog is shown here afterwards.
        var confirmed = await KeeperDialogService.ConfirmRepairAsync(
            XamlRoot,
            action,
            $"Run repair '{action.Title}' for target '{action.Target}'?");
        if (!confirmed)
        {
            return;
        }

        await App.Instance.Session.ExecuteRepairAsync(action);
    }

    private static string BuildSeverityLabel(FindingSeverity severity)
    {
        // Severities outside the four named cases get the neutral label "Review".
        return severity switch
        {
            FindingSeverity.Critical => "Fix first",
            FindingSeverity.Error => "Fix soon",
            FindingSeverity.Warning => "Needs attention",
            FindingSeverity.Informational => "For awareness",
            _ => "Review"
        };
    }

    private static string BuildSeverityDescription(FindingSeverity severity)
    {
        return severity switch
        {
            FindingSeverity.Critical => "This can let SolleTor Keeper protections be bypassed or stop a core protection from working.",
            FindingSeverity.Error => "This can prevent part of SolleTor Keeper from working correctly.",
            FindingSeverity.Warning => "This may weaken SolleTor Keeper protections or deserves a parent review.",
            FindingSeverity.Informational => "This is useful context, but it may not require a repair.",
            _ => "Review this item when you have a chance."
        };
    }

    private static string BuildCategoryLabel(FindingCategory category)
    {
        // Categories without a case here, including ones the filters know such as FamilySafety,
        // show their enum name unchanged.
        return category switch
        {
            FindingCategory.Keeper => "SolleTor Keeper",
            FindingCategory.Accounts => "Windows accounts",
            FindingCategory.Services => "Windows services",
            FindingCategory.Security => "Security review",
            FindingCategory.Reports => "Reports",
            FindingCategory.Startup => "Startup checks",
            FindingCategory.Repair => "Repair history",
            _ => category.ToString()
        };
    }

    private static string BuildActionIntro(DiagnosticFinding finding)
    {
        // The intro wording depends on the repair count: none explains that there is no one-click
        // repair, one uses "this repair", and two or more use "these repairs".
        if (finding.SuggestedRepairs.Count == 0)
        {
            return "No one-click repair is available for this item. Review the details below and decide whether the change was expected.";
        }

        return finding.SuggestedRepairs.Count == 1
            ? "Keeper can try this repair:"
            : "Keeper can try these repairs:";
    }

    private static string BuildDetailText(DiagnosticFinding finding)
    {
        // Each evidence item becomes one bullet line. For example, label "Service" and value
        // "Stopped" give "- Service: Stopped".
        var evidenceText = finding.Evidence.Count == 0
            ? "No extra evidence was recorded for this item."
            : string.Join(
                NewLine,
                finding.Evidence.Select(evidence => $"- {evidence.Label}: {evidence.Value}"));

        // Each repair takes three lines. The Target and One-click lines are indented two spaces
        // under the repair's bullet.
        var repairsText = finding.SuggestedRepairs.Count == 0
            ? "No local repair action is connected to this item."
            : string.Join(
                NewLine,
                finding.SuggestedRepairs.Select(
                    repair =>
                        $"- {repair.Title}: {repair.Description}{NewLine}  Target: {repair.Target}{NewLine}  One-click repair: {(repair.CanExecuteLocally ? "Available" : "Not available")}"));

        // The empty strings put blank lines between the header, evidence and repair sections.
        // NewLine here is Environment.NewLine via the static using.
        return string.Join(
            NewLine,
            new[]
            {
                $"Reference: {finding.Id}",
                $"Priority: {BuildSeverityLabel(finding.Severity)}",
                $"Area: {BuildCategoryLabel(finding.Category)}",
                string.Empty,
                "Information Keeper used",
                evidenceText,
                string.Empty,
                "Repair actions",
                repairsText
            });
    }
}
