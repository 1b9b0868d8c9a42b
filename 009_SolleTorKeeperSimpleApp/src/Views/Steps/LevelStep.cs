/*
 * Shows a wizard step where the parent picks one of two protection levels, each drawn as a card,
 * and then runs setup for the picked level. A tap on a card's top row, or Enter or Space while the
 * card has focus, calls Run. Run saves the level to the host state, swaps the step's content for a
 * progress view and awaits the orchestrator. On success the host advances; on a reported failure
 * or an exception it sends failure beacons and swaps in a failure view whose retry button reruns
 * the last chosen level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolleTor.Keeper.SimpleApp.Ui;
using SolleTor.Keeper.Windows;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using static SolleTor.Keeper.SimpleApp.Ui.Ui;

namespace SolleTor.Keeper.SimpleApp.Views.Steps;

/// <summary>Picking the protection level. Standard comes first and is marked as recommended.</summary>
public sealed class LevelStep : StepBase
{
    /// <summary>
    /// Set while Run is awaiting setup, so a second tap or key press in that time returns at once
    /// instead of starting a second run; it is cleared in finally, so an exception does not leave
    /// the retry button dead.
    /// </summary>
    private bool _running;
    /// <summary>
    /// The last level passed to Run, kept so the failure view's retry button can rerun it without
    /// the cards being shown again.
    /// </summary>
    private KeeperProtectionLevel _chosen;

    public LevelStep(IWizardHost host) : base(host)
    {
        // The choice is rendered in the constructor, so the step has content as soon as the host
        // shows it.
        RenderChoice();
    }

    private void RenderChoice()
    {
        // Column() replaces this control's Content with a fresh panel, so everything added below
        // becomes the whole view; the progress and failure views use the same call to swap it out.
        var root = Column();
        root.Children.Add(Title("Pick a SolleTor supervision level", P));
        root.Children.Add(Sub("Tap a level to turn it on. You can change this any time.", P));

        var stack = new StackPanel { Spacing = 14, Margin = new Thickness(0, 22, 0, 0) };
        // Standard is the only card built with recommended: true, which is what puts the
        // RECOMMENDED pill on it; Maximum gets none.
        stack.Children.Add(BuildLevelCard(
            KeeperProtectionLevel.Standard, recommended: true,
            icon: Icons.ShieldCheck(P.Accent, 24),
            title: "Standard",
            oneLiner: "Everything most families need.",
            checklist:
            [
                "Keeps your kids' accounts from installing or changing things",
                "Blocks risky programs and unknown downloads",
                "Keeps web limits working in Edge, Chrome and Brave",
                "Protects the computer's clock so time limits stay honest",
                "Repairs itself if anything is switched off",
            ]));
        stack.Children.Add(BuildLevelCard(
            KeeperProtectionLevel.Maximum, recommended: false,
            icon: Icons.ShieldLock(P.Accent, 24),
            title: "Maximum",
            oneLiner: "Standard, plus Windows recovery tricks are closed off.",
            checklist:
            [
                "Everything in Standard",
                "Turns off Windows recovery mode, a common workaround \u2014 you'd use a recovery USB if the PC ever needs repair",
            ]));
        root.Children.Add(stack);
        // The back row sits under the cards and calls Host.GoBack when clicked.
        root.Children.Add(BackRow());
    }

    private UIElement BuildLevelCard(
        KeeperProtectionLevel level, bool recommended,
        UIElement icon, string title, string oneLiner, string[] checklist)
    {
        var iconBadge = new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(11),
            Background = P.AccentSoft, Child = icon, VerticalAlignment = VerticalAlignment.Center,
        };

        var heading = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        if (recommended)
        {
            heading.Children.Add(new Border
            {
                Background = P.Accent, CornerRadius = new CornerRadius(99),
                Padding = new Thickness(10, 3, 10, 3),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 4),
                Child = new TextBlock { Text = "RECOMMENDED", FontFamily = TextFont, FontSize = 11, FontWeight = FontWeights.Bold, CharacterSpacing = 60, Foreground = P.AccentInk },
            });
        }
        heading.Children.Add(new TextBlock { Text = title, FontFamily = DisplayFont, FontSize = 19, FontWeight = FontWeights.SemiBold, Foreground = P.Ink });
        heading.Children.Add(new TextBlock { Text = oneLiner, FontFamily = TextFont, FontSize = 13.5, Foreground = P.Muted, TextWrapping = TextWrapping.Wrap });

        // The chip reads as a button, and the card's border warms on hover.
        var goText = new TextBlock
        {
            Text = "Turn on \u203A", FontFamily = TextFont, FontSize = 14,
            FontWeight = FontWeights.SemiBold, Foreground = P.Accent,
        };
        var go = new Border
        {
            Background = P.AccentSoft, CornerRadius = new CornerRadius(99),
            Padding = new Thickness(16, 9, 16, 9), VerticalAlignment = VerticalAlignment.Center,
            Child = goText,
        };

        // Grid with Auto + Star + Auto so the description gets the remaining width and wraps.
        var lead = new Grid();
        lead.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        lead.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        lead.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // These right margins make the gaps between the three columns, since this Grid sets no
        // column spacing.
        iconBadge.Margin = new Thickness(0, 0, 16, 0);
        heading.Margin = new Thickness(0, 0, 12, 0);
        Grid.SetColumn(iconBadge, 0);
        Grid.SetColumn(heading, 1);
        Grid.SetColumn(go, 2);
        lead.Children.Add(iconBadge);
        lead.Children.Add(heading);
        lead.Children.Add(go);

        var checks = new StackPanel { Spacing = 7, Margin = new Thickness(0, 10, 0, 2) };
        // One two-column row per checklist string, in array order; an empty array would leave the
        // expander with an empty panel.
        foreach (var line in checklist)
        {
            // Two columns (check | text) so the text wraps beside the mark.
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var mark = new TextBlock { Text = "\u2713", Foreground = P.Ok, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 10, 0) };
            var text = new TextBlock { Text = line, FontFamily = TextFont, FontSize = 13.5, Foreground = P.Muted, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(mark, 0);
            Grid.SetColumn(text, 1);
            row.Children.Add(mark);
            row.Children.Add(text);
            checks.Children.Add(row);
        }
        // An Expander starts collapsed unless IsExpanded is set, so the checklist stays hidden
        // until "What this does" is opened; the transparent background and zero border let it
        // blend into the card.
        var expander = new Expander
        {
            Header = new TextBlock { Text = "What this does", FontFamily = TextFont, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = P.Accent },
            Content = checks,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = Transparent,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(0, 12, 0, 0),
        };

        var column = new StackPanel();
        column.Children.Add(lead);
        column.Children.Add(expander);
        // IsTabStop lets the Border itself take keyboard focus, which the KeyDown handler below
        // needs; UseSystemFocusVisuals draws the focus ring around it.
        var card = new Border
        {
            Child = column,
            Background = P.Card,
            BorderBrush = P.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(20),
            IsTabStop = true,
            UseSystemFocusVisuals = true,
        };
        // commit captures this card's level, so each card starts setup for its own level only.
        void commit() => Run(level);
        // Only the lead row handles Tapped, not the whole card, so opening the expander or tapping
        // the checklist does not start setup.
        lead.Tapped += (_, _) => commit();
        card.KeyDown += (_, e) =>
        {
            // Enter and Space both start setup; marking the event handled keeps it from bubbling
            // further up the tree.
            if (e.Key is VirtualKey.Enter or VirtualKey.Space)
            {
                commit();
                e.Handled = true;
            }
        };
        // Hover swaps the border and chip to the accent colours; PointerExited must restore
        // exactly the resting brushes set above, or the card would look different after one hover.
        card.PointerEntered += (_, _) => { card.BorderBrush = P.Accent; go.Background = P.Accent; goText.Foreground = P.AccentInk; };
        card.PointerExited += (_, _) => { card.BorderBrush = P.Line; go.Background = P.AccentSoft; goText.Foreground = P.Accent; };
        return card;
    }

    /// <summary>
    /// async void because it is started from event handlers with nothing to await it, so exceptions
    /// from saving and setup are caught here, where no caller would see them.
    /// </summary>
    private async void Run(KeeperProtectionLevel level)
    {
        // Guard against re-entry: a trigger while a run is in flight returns before touching any
        // state.
        if (_running) return;
        _running = true;
        _chosen = level;
        // The chosen level is saved (first thing in the try below, so a failed save is shown as a
        // failure) before setup starts, so it is kept even if setup fails or the app closes partway.
        Host.State.SelectedLevel = level;

        // The caption starts with fixed text and is then overwritten by each progress report's
        // StatusText.
        var status = Caption("Checking the connection...", P, null);
        status.HorizontalAlignment = HorizontalAlignment.Center;
        status.FontSize = 14;

        var root = Column();
        root.Children.Add(Title("Turning on supervision...", P));
        root.Children.Add(new ProgressRing
        {
            IsActive = true,
            Width = 40,
            Height = 40,
            Margin = new Thickness(0, 28, 0, 20),
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = P.Accent,
        });
        root.Children.Add(status);
        // Progress<T> captures the synchronization context at construction, here the UI thread, so
        // reports raised during setup are posted back to it and can set status.Text directly.
        var progress = new Progress<KeeperSetupProgress>(update => status.Text = update.StatusText);

        try
        {
            Host.SaveState();
            // default passes no cancellation token, so nothing on this screen can stop a run once
            // it has started.
            var result = await App.Instance.Orchestrator.RunAsync(
                level, progress, default);

            // Re-read the state written during setup, then report which web policies were written.
            Host.ReloadState();
            // Web policies are reported whenever the result carries them, even on a failed result,
            // so a partial setup still reports what it wrote.
            var written = result.WebGuardWritten;
            if (written is not null)
                App.Instance.Beacon.Send(SetupBeacon.WebGuardSetup(written));

            // Only a Succeeded result advances; otherwise the result's stage, message and error
            // code go to the beacon and its message to the failure view.
            if (result.Succeeded) Host.Advance();
            else
            {
                SendFailure(result.FailedStage, result.Message, result.ErrorCode);
                ShowFailure(result.Message);
            }
        }
        catch (System.Exception ex)
        {
            // Re-read the state so whatever did get applied is reflected.
            Host.ReloadState();
            // An exception has no stage, so null is sent as the stage; the error code is whatever
            // WindowsRepairExecutor.SystemErrorCode derives from the exception.
            SendFailure(null, ex.Message, WindowsRepairExecutor.SystemErrorCode(ex));
            ShowFailure(ex.Message);
        }
        finally { _running = false; }
    }

    /// <summary>Reports a setup that didn't finish: the stage, the message and the error code.</summary>
    private void SendFailure(string stage, string message, int? errorCode)
    {
        // ActivationFailed is given an empty array as its last argument, and its result is turned
        // into an array so every event goes out in one SendAll call.
        App.Instance.Beacon.SendAll(SetupBeacon.ActivationFailed(stage, message, errorCode, Array.Empty<string>()).ToArray());
    }

    private void ShowFailure(string message)
    {
        var root = Column();
        root.Children.Add(Title("That didn't finish", P));
        // A null, empty or whitespace-only message falls back to a generic prompt, so the warning
        // box is never blank.
        var box = new Border
        {
            Background = P.WarnBg, BorderBrush = P.WarnLine, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 14, 18, 14),
            Margin = new Thickness(0, 20, 0, 0),
            Child = new TextBlock { Text = string.IsNullOrWhiteSpace(message) ? "Something went wrong. Try again." : message, FontFamily = TextFont, FontSize = 14, Foreground = P.Ink, TextWrapping = TextWrapping.Wrap },
        };
        root.Children.Add(box);
        var retry = PrimaryButton("Try again");
        // Retry reruns with _chosen; Run calls Column() again, which replaces this failure view
        // with the progress view.
        retry.Click += (_, _) => Run(_chosen);
        root.Children.Add(retry);
        // The back row lets the parent leave through Host.GoBack instead of retrying.
        root.Children.Add(BackRow());
    }
}
