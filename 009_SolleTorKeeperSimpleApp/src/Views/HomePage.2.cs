/*
 * Builds the home page of a supervision app, which shows a health verdict taken from the session's
 * current report. Depending on that verdict it adds a repair button, a details list, a level
 * picker, a phone-app card and footer links, plus an account menu with sign-out and a full
 * turn-off path. Render throws away and rebuilds the whole control tree every time. It runs after
 * the first load, on every theme change and after each action finishes. The palette field and the
 * busy flag are the only state kept across renders, and InitAsync refreshes the session before the
 * first real Render.
 */
using SolleTor.Keeper.SimpleApp.Ui;
using SolleTor.Keeper.Windows;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;

namespace SolleTor.Keeper.SimpleApp.Views;

public sealed class HomePage : Page
{
    /// <summary>
    /// Every Build method reads brushes from this palette, so it has to be assigned before any of
    /// them runs; InitAsync and Render both reload it from the page's current theme.
    /// </summary>
    private Palette _p = null!;
    private StackPanel _column = null!;
    /// <summary>
    /// Only FixAsync reads this flag, and it keeps a second click from starting a parallel repair
    /// loop.
    /// </summary>
    private bool _busy;

    public HomePage()
    {
        Background = Ui.Ui.Transparent;
        // The page first shows a spinner, then swaps in the real content once the session refresh
        // completes or fails.
        Loaded += async (_, _) => await InitAsync();
        // Render fetches the palette again, so a theme switch rebuilds every control with brushes
        // that match the new theme.
        ActualThemeChanged += (_, _) => Render();
    }

    private async Task InitAsync()
    {
        // The palette is loaded before RenderLoading because the spinner uses its Accent brush.
        _p = Palette.For(this);
        RenderLoading();
        // Refresh failures are swallowed. Render then works from whatever report the session still
        // holds, which may be null, and IsHealthy falls back to the separate checks in that case.
        try { await App.Instance.Session.RefreshAsync(); } catch { }
        Render();
    }

    private void RenderLoading()
    {
        // This replaces the entire page content, so the previous column and its handlers are
        // dropped until Render builds new ones.
        Content = new Grid
        {
            Children =
            {
                new ProgressRing { IsActive = true, Width = 36, Height = 36, Foreground = _p.Accent,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            },
        };
    }

    private void Render()
    {
        _p = Palette.For(this);
        // A fresh column is built on each call and no control from the previous render is reused.
        _column = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 460,
            Padding = new Thickness(24, 12, 24, 40),
        };
        _column.Children.Add(BuildTopBar());

        // The warning line and the Fix button appear only when the verdict is unhealthy.
        var healthy = IsHealthy();
        _column.Children.Add(BuildVerdict(healthy));
        if (!healthy)
        {
            _column.Children.Add(BuildWarnLine());
            _column.Children.Add(BuildFixButton());
        }

        _column.Children.Add(BuildDetails());
        _column.Children.Add(BuildLevelControl());
        _column.Children.Add(BuildPhoneCard());
        _column.Children.Add(BuildFooter());

        // With horizontal scrolling disabled, the 460-wide column wraps its text instead of
        // scrolling sideways.
        Content = new ScrollViewer { HorizontalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _column };
    }

    // ---- Top bar: account menu -------------------------------------------

    private UIElement BuildTopBar()
    {
        // The email is shown only when there is a parent session and the stored email isn't blank;
        // otherwise the label falls back to the generic "Account".
        var signedIn = App.Instance.RemoteClient.HasParentSession;
        var email = KeeperRemoteClient.LoadSettings().ParentEmail;
        var label = signedIn && !string.IsNullOrWhiteSpace(email) ? email + "  ▾" : "Account  ▾";

        var btn = new Button
        {
            Content = label,
            Background = Ui.Ui.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = _p.Muted,
            FontFamily = Ui.Ui.TextFont,
            FontSize = 13,
            Padding = new Thickness(6, 4, 6, 4),
        };
        var menu = new MenuFlyout();
        // Signed in, the menu offers view account, log out, a separator and turn off. Signed out,
        // its only item navigates the root to the setup wizard.
        if (signedIn)
        {
            // The launch task is discarded, so the click returns without waiting for the browser.
            menu.Items.Add(MenuItem("View account", () => _ = global::Windows.System.Launcher.LaunchUriAsync(new System.Uri("https://family-app.example"))));
            menu.Items.Add(MenuItem("Log out", async () => await LogOutAsync()));
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(MenuItem("Turn off & remove SolleTor", async () => await TurnOffAsync()));
        }
        else
        {
            menu.Items.Add(MenuItem("Sign in", () => App.NavigateRoot(new WizardPage())));
        }
        btn.Flyout = menu;

        // Because the button is right-aligned inside this Grid, it sits at the column's right
        // edge.
        var row = new Grid { Margin = new Thickness(0, 0, 0, 0) };
        btn.HorizontalAlignment = HorizontalAlignment.Right;
        row.Children.Add(btn);
        return row;
    }

    /// <summary>
    /// An async lambda passed in as the Action runs fire-and-forget, so the click returns before
    /// LogOutAsync or TurnOffAsync finishes.
    /// </summary>
    private static MenuFlyoutItem MenuItem(string text, System.Action onClick)
    {
        var item = new MenuFlyoutItem { Text = text };
        item.Click += (_, _) => onClick();
        return item;
    }

    // ---- Verdict ----------------------------------------------------------

    private UIElement BuildVerdict(bool healthy)
    {
        // Half of the 74 width is a corner radius of 37, which turns the border into a circle.
        var badge = new Border
        {
            Width = 74, Height = 74, CornerRadius = new CornerRadius(37),
            Background = healthy ? _p.OkSoft : _p.WarnBg,
            Child = healthy ? Ui.Icons.ShieldCheck(_p.Ok, 38) : Ui.Icons.ShieldWarn(_p.Warn, 38),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 44, 0, 22),
        };

        var title = new TextBlock
        {
            Text = healthy ? "Supervision is on" : "Needs attention",
            FontFamily = Ui.Ui.DisplayFont, FontSize = 32, FontWeight = FontWeights.SemiBold,
            Foreground = _p.Ink, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
        };

        // The subtitle comes from BuildLevelAndKids, for example "Standard · Mia and Leo".
        var line = new TextBlock
        {
            Text = BuildLevelAndKids(),
            FontFamily = Ui.Ui.TextFont, FontSize = 14.5, Foreground = _p.Muted,
            HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        };

        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        stack.Children.Add(badge);
        stack.Children.Add(title);
        stack.Children.Add(line);
        return stack;
    }

    private UIElement BuildWarnLine()
    {
        return new Border
        {
            Background = _p.WarnBg, BorderBrush = _p.WarnLine, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 14, 18, 14),
            Margin = new Thickness(0, 26, 0, 0),
            Child = new TextBlock
            {
                Text = WorstSentence(), FontFamily = Ui.Ui.TextFont, FontSize = 14, Foreground = _p.Ink, TextWrapping = TextWrapping.Wrap,
            },
        };
    }

    private UIElement BuildFixButton()
    {
        var fix = new Button
        {
            Content = "Fix it", Height = 52, Padding = new Thickness(44, 0, 44, 0),
            CornerRadius = new CornerRadius(11), FontFamily = Ui.Ui.TextFont, FontSize = 15, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 24, 0, 0),
        };
        // The app-wide AccentButtonStyle is applied only if that resource exists and really is a
        // Style; otherwise the button keeps its default look.
        if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("AccentButtonStyle", out var accent) && accent is Microsoft.UI.Xaml.Style style)
        {
            fix.Style = style;
        }
        fix.Click += async (_, _) => await FixAsync();
        return fix;
    }

    private async Task FixAsync()
    {
        // A repeat click returns at once while a run is in progress. The finally block clears the
        // flag, so a repair that throws can't leave the button stuck.
        if (_busy) return;
        _busy = true;
        try
        {
            // Run every offered fix in order (best-effort), then re-check.
            foreach (var action in App.Instance.Session.LocalRepairActions.ToList())
            {
                await App.Instance.Session.ExecuteRepairAsync(action);
            }
            await App.Instance.Session.RefreshAsync();
        }
        catch { }
        finally { _busy = false; }
        // Render runs whatever the outcome, and rebuilds from the session's report, refreshed or
        // not.
        Render();
    }

    // ---- Details ----------------------------------------------------------

    private UIElement BuildDetails()
    {
        var inner = new StackPanel();
        // Only the first row passes first: true, which removes its top border so the dividers
        // appear between rows only.
        inner.Children.Add(DetailRow("SolleTor services running", ServicesOk(), first: true));
        inner.Children.Add(DetailRow("Kids' accounts secured", AccountsOk(), first: false));
        inner.Children.Add(DetailRow("Web safety active", WebOk(), first: false, hint: "Edge, Chrome"));
        // The hint is the display name of the approved time zone, resolved in ClockHint.
        inner.Children.Add(DetailRow("Clock protected", ClockOk(), first: false, hint: ClockHint()));

        var list = new Border
        {
            Background = _p.Card, BorderBrush = _p.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(13), Margin = new Thickness(0, 12, 0, 0),
            Child = inner,
        };

        // A new Expander starts collapsed, so the details fold up again after every re-render.
        return new Expander
        {
            Header = new TextBlock { Text = "details", FontFamily = Ui.Ui.TextFont, FontSize = 13, Foreground = _p.Faint },
            Content = list, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = Ui.Ui.Transparent,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(0, 30, 0, 0),
        };
    }

    /// <summary>
    /// Three columns hold the mark (auto), the label (star) and an optional hint (auto); a blank
    /// hint leaves the third column empty.
    /// </summary>
    private UIElement DetailRow(string label, bool ok, string? hint = null, bool first = false)
    {
        var grid = new Grid
        {
            Padding = new Thickness(18, 13, 18, 13),
            BorderBrush = _p.Hair,
            BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0),
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var mark = new TextBlock
        {
            Text = ok ? "✓" : "!", FontWeight = FontWeights.Bold,
            Foreground = ok ? _p.Ok : _p.Warn, Width = 16, TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        };
        var text = new TextBlock { Text = label, FontFamily = Ui.Ui.TextFont, FontSize = 13.5, Foreground = _p.Ink, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(mark, 0); Grid.SetColumn(text, 1);
        grid.Children.Add(mark); grid.Children.Add(text);

        if (!string.IsNullOrWhiteSpace(hint))
        {
            var h = new TextBlock { Text = hint, FontFamily = Ui.Ui.TextFont, FontSize = 12, Foreground = _p.Faint, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(h, 2);
            grid.Children.Add(h);
        }
        return grid;
    }

    // ---- Level control ----------------------------------------------------

    private UIElement BuildLevelControl()
    {
        // A missing level counts as Standard, the same default BuildLevelAndKids uses.
        var current = App.Instance.StateStore.Load().SelectedLevel ?? KeeperProtectionLevel.Standard;
        var label = new TextBlock
        {
            Text = $"Supervision level: {current}", FontFamily = Ui.Ui.TextFont, FontSize = 14, Foreground = _p.Ink, VerticalAlignment = VerticalAlignment.Center,
        };
        var change = Ui.Ui.PillButton("Change", _p);
        // The level captured here is the one from this render, and the dialog starts with it
        // highlighted.
        change.Click += async (_, _) => await ChangeLevelAsync(current);

        var row = new Grid { };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(label, 0); Grid.SetColumn(change, 1);
        row.Children.Add(label); row.Children.Add(change);

        return new Border
        {
            Background = _p.Card, BorderBrush = _p.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(13), Padding = new Thickness(18, 14, 18, 14),
            Margin = new Thickness(0, 20, 0, 0), Child = row,
        };
    }

    private async Task ChangeLevelAsync(KeeperProtectionLevel current)
    {
        // The Tapped handlers capture and change this local, and it is read after the dialog
        // closes to decide what to apply.
        var chosen = current;
        var standard = LevelOption("Standard", "Everything most families need.", chosen == KeeperProtectionLevel.Standard);
        var maximum = LevelOption("Maximum", "Standard, plus Windows recovery is closed off.", chosen == KeeperProtectionLevel.Maximum);

        // Item1 is the card, Item2 selects it and Item3 deselects it. Tapping one card highlights
        // it and clears the other, and tapping the card that is already selected just applies the
        // same state again.
        standard.Item1.Tapped += (_, _) => { chosen = KeeperProtectionLevel.Standard; standard.Item2(); maximum.Item3(); };
        maximum.Item1.Tapped += (_, _) => { chosen = KeeperProtectionLevel.Maximum; maximum.Item2(); standard.Item3(); };

        var host = new StackPanel { Spacing = 12, Width = 320 };
        host.Children.Add(standard.Item1);
        host.Children.Add(maximum.Item1);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot, Title = "Change supervision level", Content = host,
            PrimaryButtonText = "Turn on", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary,
        };
        // Cancel or dismissing the dialog changes nothing. Pressing Turn on runs the orchestrator
        // even when the chosen level equals the current one.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // The spinner stays up while the orchestrator runs. Errors are swallowed, and the page
        // re-renders from the refreshed report, or from the old one if the failure came first.
        RenderLoading();
        try
        {
            await App.Instance.Orchestrator.RunAsync(chosen);
            await App.Instance.Session.RefreshAsync();
        }
        catch { }
        Render();
    }

    /// <summary>
    /// Returns the card together with two closures that change only that card's border: 2 pixels in
    /// Accent when selected, 1 pixel in Line when not, the same styles used for the initial state.
    /// </summary>
    private (Border, System.Action, System.Action) LevelOption(string title, string oneLiner, bool selected)
    {
        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(new TextBlock { Text = title, FontFamily = Ui.Ui.TextFont, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = _p.Ink });
        stack.Children.Add(new TextBlock { Text = oneLiner, FontFamily = Ui.Ui.TextFont, FontSize = 13, Foreground = _p.Muted, TextWrapping = TextWrapping.Wrap });
        var border = new Border
        {
            Child = stack, Background = _p.Card,
            BorderBrush = selected ? _p.Accent : _p.Line, BorderThickness = new Thickness(selected ? 2 : 1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(16),
        };
        System.Action select = () => { border.BorderBrush = _p.Accent; border.BorderThickness = new Thickness(2); };
        System.Action deselect = () => { border.BorderBrush = _p.Line; border.BorderThickness = new Thickness(1); };
        return (border, select, deselect);
    }

    // ---- Phone card & footer ---------------------------------------------

    private UIElement BuildPhoneCard()
    {
        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new TextBlock { Text = "Limits live on your phone", FontFamily = Ui.Ui.TextFont, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = _p.Ink });
        left.Children.Add(new TextBlock { Text = "Set screen time and see activity in the SolleTor app.", FontFamily = Ui.Ui.TextFont, FontSize = 13.5, Foreground = _p.Muted, TextWrapping = TextWrapping.Wrap });
        var get = Ui.Ui.PillButton("Get the app", _p);
        get.Click += (_, _) => _ = global::Windows.System.Launcher.LaunchUriAsync(new System.Uri("https://family-app.example"));

        var grid = new Grid { };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The right margin keeps the wrapped text from running into the button.
        left.Margin = new Thickness(0, 0, 12, 0);
        Grid.SetColumn(left, 0); Grid.SetColumn(get, 1);
        grid.Children.Add(left); grid.Children.Add(get);

        return new Border
        {
            Background = _p.Card, BorderBrush = _p.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(13), Padding = new Thickness(18, 16, 18, 16), Margin = new Thickness(0, 16, 0, 0),
            Child = grid,
        };
    }

    private UIElement BuildFooter()
    {
        var links = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 22, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 40, 0, 0) };

        var rerun = FooterLink("Run setup again");
        // The wizard step is reset to 0 and saved before navigating, so setup starts again from
        // its first step.
        rerun.Click += (_, _) =>
        {
            var st = App.Instance.StateStore.Load();
            st.WizardStepIndex = 0;
            App.Instance.StateStore.Save(st);
            App.NavigateRoot(new WizardPage());
        };
        links.Children.Add(rerun);

        var diag = FooterLink("Advanced diagnostics");
        // The executable path is looked up on each render. If none is found, the link is disabled
        // and a tooltip explains why.
        var doctorPath = ResolveDoctorExe();
        if (doctorPath is null)
        {
            diag.IsEnabled = false;
            ToolTipService.SetToolTip(diag, "The advanced diagnostics app isn't installed.");
        }
        else
        {
            diag.Click += (_, _) =>
            {
                // The file is started through the shell, and any failure to launch it is ignored.
                try { Process.Start(new ProcessStartInfo { FileName = doctorPath, UseShellExecute = true }); } catch { }
            };
        }
        links.Children.Add(diag);
        return links;
    }

    private HyperlinkButton FooterLink(string text) => new()
    {
        Content = text, FontFamily = Ui.Ui.TextFont, FontSize = 13, Foreground = _p.Faint, Padding = new Thickness(2),
    };

    /// <summary>
    /// Three locations relative to the app's base directory are checked in order: the parent
    /// folder, the same folder, then a sibling KeeperApp folder. The first file that exists wins,
    /// and null comes back if none exists.
    /// </summary>
    private static string? ResolveDoctorExe()
    {
        var baseDir = System.AppContext.BaseDirectory;
        string[] candidates =
        {
            Path.Combine(baseDir, "..", "SolleTor.Keeper.App.exe"),
            Path.Combine(baseDir, "SolleTor.Keeper.App.exe"),
            Path.Combine(baseDir, "..", "KeeperApp", "SolleTor.Keeper.App.exe"),
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    // ---- Account menu actions --------------------------------------------

    private async Task LogOutAsync()
    {
        // A failure to end the session is ignored. The dialog still appears, and the re-render
        // rebuilds the top bar from HasParentSession.
        try { await App.Instance.RemoteClient.EndParentSessionAsync(); } catch { }
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Signed out",
            Content = "Supervision stays on. Sign in again any time to make changes.",
            CloseButtonText = "OK",
        };
        await dialog.ShowAsync();
        Render();
    }

    private async Task TurnOffAsync()
    {
        // Close is the default button, so pressing Enter cancels instead of removing anything.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Turn off & remove SolleTor?",
            Content = "This turns off supervision and undoes the account changes SolleTor made on this computer, then opens Windows Settings so you can finish uninstalling. Your kids' limits stop being enforced here.",
            PrimaryButtonText = "Turn off & remove",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // Disarm runs synchronously before Settings opens, and each account it re-enables can wait
        // up to 15 seconds.
        Disarm();
        // This opens the installed-apps page in Windows Settings without awaiting the launch.
        _ = global::Windows.System.Launcher.LaunchUriAsync(new System.Uri("ms-settings:appsfeatures"));

        var done = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Almost done",
            Content = "Finish by uninstalling SolleTor Keeper in Windows Settings.",
            CloseButtonText = "OK",
        };
        await done.ShowAsync();
    }

    /// <summary>
    /// First it switches off the three companion protections. It then reverses each journaled
    /// account change: a removed administrator is added back, an added administrator is removed,
    /// and a disabled account is re-enabled. Other record kinds are ignored, and each step is
    /// wrapped in TrySafe so one failure doesn't stop the rest.
    /// </summary>
    private void Disarm()
    {
        TrySafe(() => CompanionConfiguration.SetTamperProofingEnabled(false));
        TrySafe(() => CompanionConfiguration.SetServiceAutoStartEnforcementEnabled(false));
        TrySafe(() => CompanionConfiguration.SetSystemIntegrityAutoRepairEnabled(false));
        // Records are handled in the order the journal returns them, and the journal isn't changed
        // here.
        foreach (var record in App.Instance.Journal.Load())
        {
            switch (record.Kind)
            {
                case KeeperAccountMutationKind.RemovedAdministrator:
                    TrySafe(() => App.Instance.AccountService.AddToAdministrators(record.TargetSid));
                    break;
                case KeeperAccountMutationKind.AddedAdministrator:
                    TrySafe(() => App.Instance.AccountService.RemoveFromAdministrators(record.TargetSid));
                    break;
                case KeeperAccountMutationKind.DisabledAccount:
                    TrySafe(() => ReenableAccount(record.TargetUserName));
                    break;
            }
        }
    }

    /// <summary>
    /// A blank name is skipped. Otherwise it runs net.exe with the arguments user, the name and
    /// /active:yes, with no window, and waits at most 15,000 ms. The exit code isn't checked.
    /// </summary>
    private static void ReenableAccount(string userName)
    {
        if (string.IsNullOrWhiteSpace(userName)) return;
        var psi = new ProcessStartInfo { FileName = "net.exe", UseShellExecute = false, CreateNoWindow = true };
        psi.ArgumentList.Add("user");
        psi.ArgumentList.Add(userName);
        psi.ArgumentList.Add("/active:yes");
        using var p = Process.Start(psi);
        p?.WaitForExit(15_000);
    }

    /// <summary>
    /// Any exception thrown by the action is swallowed.
    /// </summary>
    private static void TrySafe(System.Action action)
    {
        try { action(); } catch { }
    }

    // ---- State derivation -------------------------------------------------

    private bool IsHealthy()
    {
        var report = App.Instance.Session.CurrentReport;
        // With no report, this is always false, because ServicesOk returns false when the report
        // is null.
        if (report is null) return ServicesOk() && AccountsOk() && WebOk() && ClockOk();
        // With a report, the page counts as healthy only when no finding is Warning, Broken or
        // Critical.
        return !report.Findings.Any(finding => finding.Severity is Contracts.FindingSeverity.Warning or Contracts.FindingSeverity.Broken or Contracts.FindingSeverity.Critical);
    }

    private string WorstSentence()
    {
        var report = App.Instance.Session.CurrentReport;
        // Findings above Ok are sorted most severe first. OrderByDescending is stable, so on a tie
        // the earliest finding wins.
        var worst = report?.Findings.Where(finding => finding.Severity > Contracts.FindingSeverity.Ok)
            .OrderByDescending(finding => finding.Severity).FirstOrDefault();
        if (worst is not null && !string.IsNullOrWhiteSpace(worst.Summary)) return worst.Summary;
        // This fallback is used when there is no report, no finding above Ok, or the worst finding
        // has a blank summary.
        return "Something SolleTor needs was switched off. SolleTor can put it back.";
    }

    private bool ServicesOk()
    {
        // The service counts as ok only if it is installed and its status contains "Running",
        // ignoring case. A null report, a missing monitor or a null status all give false.
        var monitor = App.Instance.Session.CurrentReport?.Snapshot.MonitorService;
        if (monitor is not null && monitor.IsInstalled)
        {
            return monitor.Status?.Contains("Running", System.StringComparison.OrdinalIgnoreCase) == true;
        }
        return false;
    }

    private bool AccountsOk()
    {
        var report = App.Instance.Session.CurrentReport;
        // Unlike ServicesOk, a missing report counts as fine here.
        if (report is null) return true;
        // Any Account-category finding at Warning or above marks the row with "!".
        return !report.Findings.Any(finding => finding.Category == Contracts.FindingCategory.Account && finding.Severity >= Contracts.FindingSeverity.Warning);
    }

    /// <summary>
    /// If the read throws, the row counts as ok, because the fallback is true.
    /// </summary>
    private static bool WebOk() => TryRead(() => CompanionConfiguration.IsChildBrowserLimitEnabled(), true);
    private static bool ClockOk() => TryRead(() => CompanionConfiguration.IsSystemTimeSafeguardEnabled(), true);

    private static string ClockHint()
    {
        // The configured zone id is used if possible. It falls back to the local zone when that id
        // is blank or the read failed, and shows the raw id when the lookup rejects it.
        var zone = TryReadString(() => CompanionConfiguration.GetApprovedTimeZoneId());
        if (string.IsNullOrWhiteSpace(zone)) zone = System.TimeZoneInfo.Local.Id;
        try { return System.TimeZoneInfo.FindSystemTimeZoneById(zone).DisplayName; }
        catch (System.Exception ex) when (ex is System.TimeZoneNotFoundException or System.InvalidTimeZoneException) { return zone; }
    }

    private string BuildLevelAndKids()
    {
        var setup = App.Instance.StateStore.Load();
        var level = (setup.SelectedLevel ?? KeeperProtectionLevel.Standard).ToString();
        // Nicknames come from the saved setup first, with blanks dropped. Only if none remain are
        // the remote settings' child nicknames used.
        var kids = setup.Children.Select(child => child.Nickname).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        if (kids.Count == 0)
        {
            kids = KeeperRemoteClient.LoadSettings().ChildNicknames.Values.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        }
        // With no names, the line shows just the level, for example "Maximum".
        return kids.Count == 0 ? level : $"{level} · {JoinNames(kids)}";
    }

    /// <summary>
    /// Its only caller passes at least one name. Two names give "A and B", and three give "A, B,
    /// and C": the first two are joined with commas, then ", and " comes before the last.
    /// </summary>
    private static string JoinNames(List<string> names) => names.Count switch
    {
        1 => names[0],
        2 => $"{names[0]} and {names[1]}",
        _ => $"{string.Join(", ", names.Take(names.Count - 1))}, and {names[names.Count - 1]}",
    };

    private static bool TryRead(System.Func<bool> read, bool fallback)
    {
        // Any exception returns the fallback instead of the value read.
        try { return read(); } catch { return fallback; }
    }

    private static string TryReadString(System.Func<string> read)
    {
        // A failed read returns an empty string, which ClockHint treats the same as a blank zone
        // id.
        try { return read(); } catch { return string.Empty; }
    }
}
