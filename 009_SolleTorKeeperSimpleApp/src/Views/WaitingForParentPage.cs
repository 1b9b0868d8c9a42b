/*
 * Shows a page telling the signed-in user that setup is paused until the parent account from the
 * pending handoff signs in, with sign-out and start-over actions. Render rebuilds the whole view
 * on load, on theme change and after a failed start-over, so each pass reads the current palette
 * and any stored error. Start over runs in this process when already elevated. Otherwise it
 * relaunches the app elevated with a start-over argument and exits, or keeps an error message that
 * the next render shows as a banner.
 */
using SolleTor.Keeper.SimpleApp.Ui;
using SolleTor.Keeper.Windows;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using static SolleTor.Keeper.SimpleApp.Ui.Ui;

namespace SolleTor.Keeper.SimpleApp.Views;

public sealed class WaitingForParentPage : Page
{
    private readonly KeeperSetupStartupDecision _decision;
    private readonly bool _isElevated;
    /// <summary>
    /// Render assigns this at its start, before any control reads it, so null! only holds until the
    /// first Loaded event.
    /// </summary>
    private Palette _p = null!;
    /// <summary>
    /// Stays null until a non-elevated start-over fails; once set it is shown on every later
    /// render.
    /// </summary>
    private string? _error;

    public WaitingForParentPage(KeeperSetupStartupDecision decision, bool isElevated)
    {
        _decision = decision;
        _isElevated = isElevated;
        Background = Ui.Ui.Transparent;
        Loaded += (_, _) => Render();
        // Render replaces Content outright, so a theme change rebuilds every control with the new
        // palette instead of updating existing brushes.
        ActualThemeChanged += (_, _) => Render();
    }

    private void Render()
    {
        _p = Palette.For(this);
        // Falls back to "Parent" when there is no pending handoff or it carries no parent name, so
        // the title and instructions still read as sentences.
        var parentName = _decision.PendingHandoff?.ParentUserName ?? "Parent";
        var column = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 520, Padding = new Thickness(24, 60, 24, 48) };

        var icon = new Border { Width = 58, Height = 58, CornerRadius = new CornerRadius(29), Background = _p.WarnBg, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 20), Child = Icons.LockOutline(_p.Warn, 26) };
        column.Children.Add(icon);
        column.Children.Add(Ui.Ui.Title($"Setup is waiting for {parentName}", _p));
        column.Children.Add(Ui.Ui.Sub($"You're signed in as {_decision.CurrentUserName}. To finish setting up SolleTor on this PC, sign out and sign in as {parentName}.", _p));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 28, 0, 0) };
        var startOver = SecondaryButton("Start over", _p);
        startOver.Click += (_, _) => OnStartOver();
        var signOut = CompactPrimaryButton("Sign out");
        signOut.Click += (_, _) => { App.Instance.Beacon.Send("a-ho-signout"); App.Instance.SessionManager.SignOutCurrentUser(); };
        actions.Children.Add(startOver);
        actions.Children.Add(signOut);
        column.Children.Add(actions);

        // The banner only appears after a failed start-over and sits below the action buttons.
        if (!string.IsNullOrWhiteSpace(_error))
        {
            var banner = WarnBanner(_error, _p);
            banner.Margin = new Thickness(0, 20, 0, 0);
            column.Children.Add(banner);
        }

        // Horizontal scrolling is disabled so the 520-wide column stays within the viewport; the
        // vertical bar appears only when content is taller than the window.
        Content = new ScrollViewer { HorizontalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = column };
    }

    private void OnStartOver()
    {
        // An elevated process can start over in place, so no relaunch is needed.
        if (_isElevated)
        {
            App.Instance.Beacon.Send(SetupBeacon.HandoffStartOver("ok"));
            App.Instance.StartOverFromHandoff();
            return;
        }

        // A new elevated instance is started with the start-over argument, which asks Windows for
        // administrator permission.
        var attempt = WindowsElevationHelper.TryRelaunchElevated(KeeperParentHandoffLogic.StartOverArgument);
        if (attempt.Outcome == ElevationAttemptOutcome.Launched)
        {
            // SendAtExit is waited on for at most one second so the event has a chance to go out
            // before Application.Current.Exit ends this instance.
            App.Instance.Beacon.SendAtExit(SetupBeacon.HandoffStartOver("ok")).Wait(TimeSpan.FromSeconds(1));
            Application.Current.Exit();
            return;
        }

        // Any outcome other than Launched is reported as "auth" when permission was missing and
        // as "err" for the rest.
        App.Instance.Beacon.Send(SetupBeacon.HandoffStartOver(attempt.Outcome == ElevationAttemptOutcome.CancelledByUser ? "auth" : "err"));
        // A cancelled prompt gets a fixed explanation. Other outcomes show the helper's message,
        // and if that is blank the check in Render shows no banner.
        _error = attempt.Outcome == ElevationAttemptOutcome.CancelledByUser
            ? "Windows didn't give permission. Administrator permission is needed to start over."
            : attempt.Message;
        // Rendering again is what makes the new error banner appear; the page otherwise stays the
        // same.
        Render();
    }
}
