/*
 * Builds the home screen in code: on load it shows a spinner, refreshes the session's diagnostic
 * report, then draws the whole page from that report, the saved state store and direct reads of
 * companion configuration. Each render throws away the previous element tree and builds a fresh
 * column, so every action that changes something (repair, level change, logout) ends by calling
 * Render again instead of updating individual controls. Repair runs the session's local repair
 * actions one at a time, collects per-action failures, refreshes, and sends a before-and-after
 * report through the beacon. Turning off disables companion protections and reverses journaled
 * account changes, each step wrapped so a throw does not stop the rest.
 */
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.SimpleApp.Ui;
using SolleTor.Keeper.SimpleApp.Session;
using SolleTor.Keeper.Windows;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SolleTor.Keeper.SimpleApp.Views;

/// <summary>
/// What a parent sees once setup is done, and on every launch after that.
///
/// It answers the only question that ever matters: is supervision still on. Limits
/// are set in the phone app, so this page only shows the state, repairs it, and
/// offers the few actions that change something real on this computer.
/// </summary>
public sealed class HomePage : Page
{
    /// <summary>
    /// Palette taken from Palette.For(this); it is reassigned at the start of InitAsync and Render
    /// so colors follow the current theme. Every Build method reads it, so none of them can run
    /// before InitAsync or Render has set it.
    /// </summary>
    private Ui.Palette _p = null!;
    /// <summary>
    /// Root column of the current render; it is replaced, not cleared, each time Render runs.
    /// </summary>
    private StackPanel _column = null!;
    /// <summary>
    /// Re-entry guard for FixAsync: a second Fix click while repairs are still awaiting returns at
    /// once. It is an instance field, so it survives the re-render that replaces the button.
    /// </summary>
    private bool _busy;

    /// <summary>The health check is reported once per process, not on every load.</summary>
    private static bool _healthCheckSent;

    public HomePage()
    {
        Background = Ui.Ui.Transparent;
        // Work starts on Loaded rather than in the constructor because the dialogs later need
        // XamlRoot, which WinUI sets only once the page is in a visual tree. Loaded can fire again
        // if the page is re-added; each time repeats the refresh, while the static flag keeps the
        // health check to once per process.
        Loaded += async (_, _) => await InitAsync();
        // A theme change only redraws with a fresh palette; it does not refresh the session, so
        // the page shows the same report in the new colors.
        ActualThemeChanged += (_, _) => Render();
    }

    private async Task InitAsync()
    {
        _p = Ui.Palette.For(this);
        // The spinner stands in for the page while the refresh is awaited.
        RenderLoading();
        try
        {
            // Refresh failures are swallowed; Render then draws from whatever CurrentReport holds,
            // which may be an older report or null.
            await App.Instance.Session.RefreshAsync();
        }
        catch
        {
        }

        Render();

        // The flag is set only once a report exists, so if this load produced no report, a later
        // load in the same process tries again.
        if (!_healthCheckSent)
        {
            var report = App.Instance.Session.CurrentReport;
            if (report is not null)
            {
                _healthCheckSent = true;
                Beacon(SetupBeacon.HealthCheck(report.Findings));
            }
        }
    }

    /// <summary>
    /// Replaces the page content with a centered ring; it reads _p.Accent, so the palette must
    /// already be set, which InitAsync and every earlier Render ensure.
    /// </summary>
    private void RenderLoading()
    {
        var grid = new Grid();
        grid.Children.Add(new ProgressRing
        {
            IsActive = true,
            Width = 36,
            Height = 36,
            Foreground = _p.Accent,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        Content = grid;
    }

    private void Render()
    {
        _p = Ui.Palette.For(this);
        _column = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 460,
            Padding = new Thickness(24, 12, 24, 40),
        };

        // Children are added top to bottom in the order they appear on screen.
        _column.Children.Add(BuildTopBar());

        var healthy = IsHealthy();
        _column.Children.Add(BuildVerdict(healthy));
        // The warning line and the repair control appear only when unhealthy; the Fix button needs
        // at least one local repair action, otherwise a line points to advanced diagnostics
        // instead.
        if (!healthy)
        {
            _column.Children.Add(BuildWarnLine());
            _column.Children.Add(App.Instance.Session.LocalRepairActions.Count > 0 ? BuildFixButton() : BuildNoFixLine());
        }

        _column.Children.Add(BuildDetails());
        _column.Children.Add(BuildLevelControl());
        _column.Children.Add(BuildPhoneCard());
        _column.Children.Add(BuildFooter());

        // Horizontal scrolling is off so the 460-pixel-wide column wraps its text rather than
        // scrolling sideways.
        Content = new ScrollViewer
        {
            HorizontalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _column,
        };
    }

    /// <summary>
    /// The account menu in the top corner: the parent's e-mail when signed in, and the
    /// actions that belong to the account.
    /// </summary>
    private UIElement BuildTopBar()
    {
        var loggedIn = App.Instance.RemoteClient.HasParentSession;
        var email = KeeperRemoteClient.LoadSettings().ParentEmail;
        // The e-mail label needs both a parent session and a saved, non-blank e-mail; signed in
        // with a blank ParentEmail still shows "Account  ▾".
        var shown = loggedIn && !string.IsNullOrWhiteSpace(email) ? email + "  ▾" : "Account  ▾";
        var button = new Button
        {
            Content = shown,
            Background = Ui.Ui.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = _p.Muted,
            FontFamily = Ui.Ui.TextFont,
            FontSize = 13,
            Padding = new Thickness(6, 4, 6, 4),
        };

        // The menu is rebuilt on each render, so after logout re-renders, it holds only the Sign
        // in item.
        var flyout = new MenuFlyout();
        if (loggedIn)
        {
            // The launch is not awaited; the lambda is used as an Action, so its returned
            // operation is discarded.
            flyout.Items.Add(MenuItem("View account", "a-o-account", () =>
                global::Windows.System.Launcher.LaunchUriAsync(new Uri("https://solletor.com"))));
            // Passed as an Action, so the menu click does not wait for the logout or its dialog to
            // finish.
            flyout.Items.Add(MenuItem("Log out", "a-o-logout", async () => await LogOutAsync()));
            flyout.Items.Add(new MenuFlyoutSeparator());
            flyout.Items.Add(MenuItem("Turn off & remove SolleTor", "a-o-off", async () => await TurnOffAsync()));
        }
        else
        {
            // Sign in replaces the root with the wizard, starting it as a new parent rather than
            // resuming.
            flyout.Items.Add(MenuItem("Sign in", "a-o-signin",
                () => App.NavigateRoot(new WizardPage(resumeAsParent: false))));
        }
        button.Flyout = flyout;

        var strip = new Grid { Margin = new Thickness(0, 0, 0, 0) };
        button.HorizontalAlignment = HorizontalAlignment.Right;
        strip.Children.Add(button);
        return strip;
    }

    /// <summary>
    /// Each item sends its beacon code before running its action, so the code goes out even if the
    /// action then fails.
    /// </summary>
    private static MenuFlyoutItem MenuItem(string text, string beaconCode, System.Action onClick)
    {
        var item = new MenuFlyoutItem { Text = text };
        item.Click += (_, _) =>
        {
            Beacon(beaconCode);
            onClick();
        };
        return item;
    }

    /// <summary>One fact, sent and forgotten.</summary>
    private static void Beacon(string code)
    {
        App.Instance.Beacon.Send(code);
    }

    /// <summary>
    /// The verdict, at the size a glance owes it, with the level and the children's
    /// nicknames underneath.
    /// </summary>
    private Microsoft.UI.Xaml.UIElement BuildVerdict(bool healthy)
    {
        // A 74-pixel square with corner radius 37, half its size, draws as a circle behind the
        // shield icon.
        var mark = new Border
        {
            Width = 74,
            Height = 74,
            CornerRadius = new CornerRadius(37),
            Background = healthy ? _p.OkSoft : _p.WarnBg,
            Child = healthy ? Ui.Icons.ShieldCheck(_p.Ok, 38) : Ui.Icons.ShieldWarn(_p.Warn, 38),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 44, 0, 22),
        };

        var title = new TextBlock
        {
            Text = healthy ? "Supervision is on" : "Needs attention",
            FontFamily = Ui.Ui.DisplayFont,
            FontSize = 32,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = _p.Ink,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };

        var sub = new TextBlock
        {
            Text = BuildLevelAndKids(),
            FontFamily = Ui.Ui.TextFont,
            FontSize = 14.5,
            Foreground = _p.Muted,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        };

        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        stack.Children.Add(mark);
        stack.Children.Add(title);
        stack.Children.Add(sub);
        return stack;
    }

    /// <summary>
    /// The problem, said once: the worst finding in the report, not the whole list.
    /// </summary>
    private UIElement BuildWarnLine()
    {
        // The text comes from WorstSentence, which falls back to a generic sentence when no
        // finding qualifies or the worst one has a blank summary.
        return new Border
        {
            Background = _p.WarnBg,
            BorderBrush = _p.WarnLine,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18, 14, 18, 14),
            Margin = new Thickness(0, 26, 0, 0),
            Child = new TextBlock
            {
                Text = WorstSentence(),
                FontFamily = Ui.Ui.TextFont,
                FontSize = 14,
                Foreground = _p.Ink,
                TextWrapping = TextWrapping.Wrap,
            },
        };
    }

    private UIElement BuildNoFixLine()
    {
        return new TextBlock
        {
            Text = "SolleTor can't fix this on its own. Advanced diagnostics, below, shows what's wrong.",
            FontFamily = Ui.Ui.TextFont,
            FontSize = 14,
            Foreground = _p.Muted,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 18, 0, 0),
        };
    }

    /// <summary>
    /// Runs the local repair actions the session offers for this computer.
    /// </summary>
    private UIElement BuildFixButton()
    {
        var button = new Button
        {
            Content = "Fix it",
            Height = 52,
            Padding = new Thickness(44, 0, 44, 0),
            CornerRadius = new CornerRadius(11),
            FontFamily = Ui.Ui.TextFont,
            FontSize = 15,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 24, 0, 0),
        };

        // If the application resources lack AccentButtonStyle, or it is not a Style, the button
        // keeps its default look instead of throwing.
        if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("AccentButtonStyle", out var style)
            && style is Style accent)
        {
            button.Style = accent;
        }

        // The beacon is sent before the repair starts, so a click caught by the busy guard is
        // still counted.
        button.Click += async (_, _) =>
        {
            Beacon("a-o-fix");
            await FixAsync();
        };
        return button;
    }

    private async Task FixAsync()
    {
        if (_busy)
        {
            return;
        }
        _busy = true;

        var session = App.Instance.Session;
        // Failing findings are captured before any repair runs so they can be compared with those
        // after the refresh; a null report counts as no findings.
        var beforeFailing = SetupBeacon.Failing(session.CurrentReport?.Findings ?? []);

        // Per action, so one failing repair does not stop the ones after it.
        var failures = new List<RepairExecutionResult>();
        var threw = false;
        try
        {
            // Iterates a copy, so any change the session makes to LocalRepairActions during the
            // loop does not alter which actions run.
            foreach (var action in session.LocalRepairActions.ToList())
            {
                // The outcome is read from LastRepairResult after the await rather than from a
                // return value; null is treated as a throw and recorded with the session's
                // LastError as its message.
                await session.ExecuteRepairAsync(action, false);
                var result = session.LastRepairResult;
                if (result is null)
                {
                    threw = true;
                    failures.Add(new RepairExecutionResult { ActionKey = action.ActionKey, Target = action.Target, Message = session.LastError });
                }
                else if (!result.Succeeded)
                {
                    failures.Add(result);
                }
            }

            // Refreshing after all repairs makes the after-findings below reflect the repaired
            // state; if it throws, the catch sets threw and CurrentReport stays as it was.
            await session.RefreshAsync();
        }
        catch
        {
            // Last resort only; the action loop above reports per action.
            threw = true;
        }
        finally
        {
            // Cleared in finally so a throw cannot leave the Fix button permanently inert.
            _busy = false;
        }

        // Passes the before and after findings, per-action failures, the threw flag, and the user,
        // machine and domain names to FixReport, then sends everything it yields in one call.
        App.Instance.Beacon.SendAll(SetupBeacon.FixReport(
            beforeFailing, session.CurrentReport?.Findings ?? [], failures, threw,
            [Environment.UserName, Environment.MachineName, Environment.UserDomainName]).ToArray());
        // Redraws so the verdict and detail ticks follow the refreshed report.
        Render();
    }

    /// <summary>The per-area ticks, folded away under "details".</summary>
    private UIElement BuildDetails()
    {
        var content = new StackPanel();
        // Services and accounts rows come from the report; the web and clock rows read companion
        // configuration directly, and a read that throws shows as a tick. Only the first row
        // passes true, so it has no top border.
        content.Children.Add(DetailRow("SolleTor services running", ServicesOk(), null, true));
        content.Children.Add(DetailRow("Kids' accounts secured", AccountsOk(), null, false));
        content.Children.Add(DetailRow("Web safety active", WebOk(), "Edge, Chrome", false));
        content.Children.Add(DetailRow("Clock protected", ClockOk(), ClockHint(), false));

        var frame = new Border
        {
            Background = _p.Card,
            BorderBrush = _p.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(13),
            Margin = new Thickness(0, 12, 0, 0),
            Child = content,
        };

        return new Expander
        {
            Header = new TextBlock { Text = "details", FontFamily = Ui.Ui.TextFont, FontSize = 13, Foreground = _p.Faint },
            Content = frame,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = Ui.Ui.Transparent,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(0, 30, 0, 0),
        };
    }

    private UIElement DetailRow(string label, bool ok, string? hint, bool first = false)
    {
        // A top hairline on every row but the first makes the lines separate rows without a stray
        // line above the first.
        var grid = new Grid
        {
            Padding = new Thickness(18, 13, 18, 13),
            BorderBrush = _p.Hair,
            BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0),
        };
        // Three columns: tick at its natural width, label taking the remaining width, optional
        // hint at its natural width on the right.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var tick = new TextBlock
        {
            Text = ok ? "✓" : "!",
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            Foreground = ok ? _p.Ok : _p.Warn,
            Width = 16,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        };
        var text = new TextBlock
        {
            Text = label,
            FontFamily = Ui.Ui.TextFont,
            FontSize = 13.5,
            Foreground = _p.Ink,
            VerticalAlignment = VerticalAlignment.Center,
        };

        Grid.SetColumn(tick, 0);
        Grid.SetColumn(text, 1);
        grid.Children.Add(tick);
        grid.Children.Add(text);

        // With a blank hint the third column stays empty and the label's star column takes its
        // space.
        if (!string.IsNullOrWhiteSpace(hint))
        {
            var note = new TextBlock
            {
                Text = hint!,
                FontFamily = Ui.Ui.TextFont,
                FontSize = 12,
                Foreground = _p.Faint,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(note, 2);
            grid.Children.Add(note);
        }

        return grid;
    }

    // ── Changing the level ────────────────────────────────────────────────────

    private UIElement BuildLevelControl()
    {
        // A missing saved level is shown as, and passed to the dialog as, Standard.
        var level = App.Instance.StateStore.Load().SelectedLevel ?? KeeperProtectionLevel.Standard;

        var current = new TextBlock
        {
            Text = $"Supervision level: {level}",
            FontFamily = Ui.Ui.TextFont,
            FontSize = 14,
            Foreground = _p.Ink,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var change = Ui.Ui.PillButton("Change", _p);
        // The level read at render time is passed in, so the dialog preselects the level this page
        // displayed.
        change.Click += async (_, _) =>
        {
            Beacon("a-o-level");
            await ChangeLevelAsync(level);
        };

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(current, 0);
        Grid.SetColumn(change, 1);
        row.Children.Add(current);
        row.Children.Add(change);

        return new Border
        {
            Background = _p.Card,
            BorderBrush = _p.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(13),
            Padding = new Thickness(18, 14, 18, 14),
            Margin = new Thickness(0, 20, 0, 0),
            Child = row,
        };
    }

    /// <summary>
    /// Lets the parent pick Standard or Maximum as two cards, then reruns setup at the
    /// chosen level and re-renders from what is actually there.
    /// </summary>
    private async Task ChangeLevelAsync(KeeperProtectionLevel current)
    {
        // chosen starts as the current level; the card Tapped handlers below overwrite it and swap
        // the highlighted border.
        var chosen = current;
        var standard = LevelOption("Standard", "Everything most families need.", chosen == KeeperProtectionLevel.Standard);
        var maximum = LevelOption("Maximum", "Standard, plus Windows recovery is closed off.", chosen == KeeperProtectionLevel.Maximum);

        var options = new StackPanel { Spacing = 12, Width = 320 };
        options.Children.Add(standard.element);
        options.Children.Add(maximum.element);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot!,
            Title = "Change supervision level",
            Content = options,
            PrimaryButtonText = "Turn on",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };

        // Tapping a card only updates chosen and the borders; nothing runs until the primary
        // button, and Cancel or dismissal leaves everything unchanged.
        standard.element.Tapped += (_, _) =>
        {
            chosen = KeeperProtectionLevel.Standard;
            standard.on();
            maximum.off();
        };
        maximum.element.Tapped += (_, _) =>
        {
            chosen = KeeperProtectionLevel.Maximum;
            maximum.on();
            standard.off();
        };

        // The primary button reruns setup even when the chosen level equals the current one.
        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        RenderLoading();
        try
        {
            // Setup reruns at the chosen level, then the session refreshes; a throw from either is
            // swallowed so the spinner is always replaced by Render below.
            await App.Instance.Orchestrator.RunAsync(chosen);
            await App.Instance.Session.RefreshAsync();
        }
        catch
        {
            // The page re-renders from what's actually there either way, below.
        }

        Render();
    }

    /// <summary>
    /// The border, and the two things it can be switched by - built once per dialog
    /// option rather than as three loose fields behind two closures.
    /// </summary>
    private (Border element, Action on, Action off) LevelOption(string title, string oneLiner, bool selected)
    {
        var body = new StackPanel { Spacing = 2 };
        body.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = Ui.Ui.TextFont,
            FontSize = 16,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = _p.Ink,
        });
        body.Children.Add(new TextBlock
        {
            Text = oneLiner,
            FontFamily = Ui.Ui.TextFont,
            FontSize = 13,
            Foreground = _p.Muted,
            TextWrapping = TextWrapping.Wrap,
        });

        var border = new Border
        {
            Child = body,
            Background = _p.Card,
            BorderBrush = selected ? _p.Accent : _p.Line,
            BorderThickness = new Thickness(selected ? 2 : 1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16),
        };

        // The on and off closures read _p when invoked, so the colors come from the palette
        // current at tap time; the initial border comes from the selected flag, 2 pixels in accent
        // versus 1 pixel in line color.
        return (border,
            () => { border.BorderBrush = _p.Accent; border.BorderThickness = new Thickness(2); },
            () => { border.BorderBrush = _p.Line; border.BorderThickness = new Thickness(1); });
    }

    /// <summary>
    /// Points the parent to the phone app, where limits and activity actually live.
    /// </summary>
    private UIElement BuildPhoneCard()
    {
        var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        copy.Children.Add(new TextBlock
        {
            Text = "Limits live on your phone",
            FontFamily = Ui.Ui.TextFont,
            FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = _p.Ink,
        });
        copy.Children.Add(new TextBlock
        {
            Text = "Set screen time and see activity in the SolleTor app.",
            FontFamily = Ui.Ui.TextFont,
            FontSize = 13.5,
            Foreground = _p.Muted,
            TextWrapping = TextWrapping.Wrap,
        });

        var open = Ui.Ui.PillButton("Get the app", _p);
        open.Click += (_, _) =>
        {
            Beacon("a-o-getapp");
            // The browser launch is not awaited and its result is ignored.
            global::Windows.System.Launcher.LaunchUriAsync(new Uri("https://solletor.com"));
        };

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The right margin keeps the wrapped copy from running into the button.
        copy.Margin = new Thickness(0, 0, 12, 0);
        Grid.SetColumn(copy, 0);
        Grid.SetColumn(open, 1);
        row.Children.Add(copy);
        row.Children.Add(open);

        return new Border
        {
            Background = _p.Card,
            BorderBrush = _p.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(13),
            Padding = new Thickness(18, 16, 18, 16),
            Margin = new Thickness(0, 16, 0, 0),
            Child = row,
        };
    }

    private UIElement BuildFooter()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 22,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 40, 0, 0),
        };

        var back = FooterLink("Run setup again");
        back.Click += (_, _) =>
        {
            Beacon("a-o-setup");

            // Same state, different step: the wizard starts again at welcome.
            var state = App.Instance.StateStore.Load();
            state.WizardStep = "welcome";
            App.Instance.StateStore.Save(state);
            // The step is saved before navigating, so the stored step is already welcome when the
            // wizard page is created.
            App.NavigateRoot(new WizardPage(resumeAsParent: false));
        };
        row.Children.Add(back);

        var advanced = FooterLink("Advanced diagnostics");
        // Resolved on each render; when no candidate exists the link stays visible but disabled,
        // with a tooltip explaining why.
        var doctorPath = ResolveDoctorExe();
        if (doctorPath is null)
        {
            advanced.IsEnabled = false;
            ToolTipService.SetToolTip(advanced, "The advanced diagnostics app isn't installed.");
        }
        else
        {
            advanced.Click += (_, _) =>
            {
                Beacon("a-o-diag");
                try
                {
                    // Shell execution starts the executable as a separate process; any launch
                    // failure is ignored.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = doctorPath,
                        UseShellExecute = true,
                    });
                }
                catch
                {
                }
            };
        }
        row.Children.Add(advanced);

        return row;
    }

    private HyperlinkButton FooterLink(string text)
    {
        return new HyperlinkButton
        {
            Content = text,
            FontFamily = Ui.Ui.TextFont,
            FontSize = 13,
            Foreground = _p.Faint,
            Padding = new Thickness(2),
        };
    }

    /// <summary>
    /// The full app, looked for beside this simple app in the known install layouts.
    /// </summary>
    private static string? ResolveDoctorExe()
    {
        var baseDirectory = AppContext.BaseDirectory;
        // Candidates are checked in order: the parent directory, this app's own directory, then a
        // KeeperApp folder beside it; the first existing file wins, and null is returned when none
        // exists.
        return new[]
        {
            Path.Combine(baseDirectory, "..", "SolleTor.Keeper.App.exe"),
            Path.Combine(baseDirectory, "SolleTor.Keeper.App.exe"),
            Path.Combine(baseDirectory, "..", "KeeperApp", "SolleTor.Keeper.App.exe"),
        }.FirstOrDefault(File.Exists);
    }

    // ── Turning off ───────────────────────────────────────────────────────────

    /// <summary>
    /// Ends the parent session; a failure there still shows the signed-out message,
    /// since supervision on this computer is not affected either way.
    /// </summary>
    private async Task LogOutAsync()
    {
        try
        {
            await App.Instance.RemoteClient.EndParentSessionAsync();
        }
        catch
        {
        }

        await new ContentDialog
        {
            XamlRoot = XamlRoot!,
            Title = "Signed out",
            Content = "Supervision stays on. Sign in again any time to make changes.",
            CloseButtonText = "OK",
        }.ShowAsync();
        // Redraw after the dialog closes so the top bar shows the signed-out label and the Sign in
        // menu.
        Render();
    }

    private async Task TurnOffAsync()
    {
        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot!,
            Title = "Turn off & remove SolleTor?",
            Content = "This turns off supervision and undoes the account changes SolleTor made on this computer, then opens Windows Settings so you can finish uninstalling. Your kids' limits stop being enforced here.",
            PrimaryButtonText = "Turn off & remove",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };

        // Close is the default button, so pressing Enter cancels rather than removes; anything but
        // the primary result returns without change.
        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // Disarm runs synchronously on the calling thread, including up to a 15-second wait for
        // each account it re-enables.
        Disarm();

        // Settings and the survey are launched without awaiting; the survey address comes from the
        // saved API base URL, and a null result opens nothing.
        global::Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:appsfeatures"));
        TrySafe(() =>
        {
            var survey = SetupBeacon.LeavingSurvey(KeeperRemoteClient.LoadSettings().ApiBaseUrl);
            if (survey is not null)
            {
                global::Windows.System.Launcher.LaunchUriAsync(survey);
            }
        });

        // This dialog does not re-render the page, so the home screen keeps its previous state
        // behind it.
        await new ContentDialog
        {
            XamlRoot = XamlRoot!,
            Title = "Almost done",
            Content = "Finish by uninstalling SolleTor Keeper in Windows Settings.",
            CloseButtonText = "OK",
        }.ShowAsync();
    }

    /// <summary>
    /// The reversals Keeper already knows how to do for itself, one per thing it added,
    /// each guarded so one failure does not stop the rest.
    /// </summary>
    private void Disarm()
    {
        // Each protection flag is turned off in its own guard, so a throw disabling one still lets
        // the next run.
        TrySafe(() => CompanionConfiguration.SetTamperProofingEnabled(false));
        TrySafe(() => CompanionConfiguration.SetServiceAutoStartEnforcementEnabled(false));
        TrySafe(() => CompanionConfiguration.SetSystemIntegrityAutoRepairEnabled(false));

        // Each journal record is undone according to its kind. A created user is removed from
        // Administrators, a demoted administrator is added back, and a disabled account is
        // enabled again. Other kinds are skipped.
        foreach (var record in App.Instance.Journal.Load())
        {
            switch (record.Kind)
            {
                case KeeperAccountMutationKind.CreatedAccount:
                    TrySafe(() => App.Instance.AccountService.RemoveFromAdministrators(record.TargetSid));
                    break;

                case KeeperAccountMutationKind.RemovedFromAdministrators:
                    TrySafe(() => App.Instance.AccountService.AddToAdministrators(record.TargetSid));
                    break;

                case KeeperAccountMutationKind.DisabledBuiltInAdministrator:
                    // The null-forgiving operator only silences the compiler; a null or blank name
                    // reaches ReenableAccount and returns before any process starts.
                    TrySafe(() => ReenableAccount(record.TargetUserName!));
                    break;
            }
        }
    }

    /// <summary>
    /// Runs net user with /active:yes in a hidden window; ArgumentList passes a name containing
    /// spaces as a single argument. It waits up to 15 seconds and does not check the exit code.
    /// </summary>
    private static void ReenableAccount(string userName)
    {
        if (string.IsNullOrWhiteSpace(userName))
        {
            return;
        }

        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "net.exe",
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add("user");
        psi.ArgumentList.Add(userName);
        psi.ArgumentList.Add("/active:yes");

        var process = System.Diagnostics.Process.Start(psi);
        process?.WaitForExit(15_000);
    }

    /// <summary>
    /// Swallows every exception the action throws, so callers carry on to the next step.
    /// </summary>
    private static void TrySafe(Action action)
    {
        try { action(); } catch { }
    }

    // ── Reading Keeper's own state ────────────────────────────────────────────

    private bool IsHealthy()
    {
        // Without a report, health comes from the four direct checks; ServicesOk is false whenever
        // the report is null, so a missing report always reads as needing attention.
        var report = App.Instance.Session.CurrentReport;
        if (report is null)
        {
            return ServicesOk() && AccountsOk() && WebOk() && ClockOk();
        }

        // With a report, only Error, Critical or Blocking findings make the page unhealthy;
        // findings of other severities leave the verdict green.
        return !report.Findings.Any(finding =>
            finding.Severity is FindingSeverity.Error or FindingSeverity.Critical or FindingSeverity.Blocking);
    }

    private string WorstSentence()
    {
        // The highest-severity finding states the problem once.
        var worst = App.Instance.Session.CurrentReport?.Findings
            .Where(finding => finding.Severity is >= FindingSeverity.Error)
            .OrderByDescending(finding => finding.Severity)
            .FirstOrDefault();

        // Falls back to the generic sentence when there is no report, no finding at Error or
        // above, or the worst finding's summary is blank.
        return worst is not null && !string.IsNullOrWhiteSpace(worst.Summary)
            ? worst.Summary
            : "Something SolleTor needs was switched off. SolleTor can put it back.";
    }

    /// <summary>
    /// Service state as the diagnostic report measured it.
    /// </summary>
    private bool ServicesOk()
    {
        var monitorService = App.Instance.Session.CurrentReport?.Snapshot.MonitorService;
        // Requires an installed service whose status contains "Running" in any case: "running"
        // passes, while "Stopped" or a null status fails.
        return monitorService is { IsInstalled: true }
            && monitorService.Status?.Contains("Running", StringComparison.OrdinalIgnoreCase) == true;
    }

    private bool AccountsOk()
    {
        var report = App.Instance.Session.CurrentReport;
        // Without a report the accounts row shows a tick, because nothing has yet been measured as
        // wrong.
        if (report is null)
        {
            return true;
        }

        // Only account-category findings at Error or above count; failing findings in other
        // categories do not affect this row.
        return !report.Findings.Any(finding => finding.Category == FindingCategory.Account
            && finding.Severity >= FindingSeverity.Error);
    }

    private static bool WebOk()
    {
        // A read that throws counts as enabled, so the row shows a tick rather than a warning.
        return TryRead(() => CompanionConfiguration.IsChildBrowserLimitEnabled(), fallback: true);
    }

    private static bool ClockOk()
    {
        return TryRead(() => CompanionConfiguration.IsSystemTimeSafeguardEnabled(), fallback: true);
    }

    private static string? ClockHint()
    {
        // Uses the approved zone from configuration; a blank value, or a read that throws, falls
        // back to the computer's local zone id.
        var zoneId = TryReadString(() => CompanionConfiguration.GetApprovedTimeZoneId());
        if (string.IsNullOrWhiteSpace(zoneId))
        {
            zoneId = TimeZoneInfo.Local.Id;
        }

        try
        {
            // Shows the zone's display name; an id that is not a known or valid zone is shown as
            // the raw id instead.
            return TimeZoneInfo.FindSystemTimeZoneById(zoneId!).DisplayName;
        }
        catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return zoneId;
        }
    }

    private string BuildLevelAndKids()
    {
        var state = App.Instance.StateStore.Load();
        // Both the level and the nicknames come from state; blank nicknames are dropped, and saved
        // settings are used only when state yields none.
        var level = state.SelectedLevel?.ToString() ?? "Standard";

        var names = state.Children
            .Select(child => child.Nickname)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToList();

        if (names.Count == 0)
        {
            names = KeeperRemoteClient.LoadSettings().ChildNicknames.Values
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToList();
        }

        if (names.Count == 0)
        {
            return level;
        }

        // Worked example: level Maximum with nicknames A, B and C gives "Maximum · A, B, and C";
        // with no names at all only the level is shown.
        return $"{level} · {JoinNames(names)}";
    }

    private static string JoinNames(List<string> names)
    {
        // Called only with at least one name: 1 gives "A", 2 give "A and B", 3 give "A, B, and C",
        // with a comma before the final "and".
        return names.Count switch
        {
            1 => names[0],
            2 => $"{names[0]} and {names[1]}",
            _ => $"{string.Join(", ", names.Take(names.Count - 1))}, and {names[^1]}",
        };
    }

    /// <summary>
    /// Returns the given fallback for any exception, letting each caller decide how a failed read
    /// should display.
    /// </summary>
    private static bool TryRead(Func<bool> read, bool fallback)
    {
        try { return read(); }
        catch { return fallback; }
    }

    /// <summary>
    /// A throw becomes an empty string, which ClockHint treats as blank and replaces with the local
    /// zone.
    /// </summary>
    private static string? TryReadString(Func<string?> read)
    {
        try { return read(); }
        catch { return string.Empty; }
    }
}
