/*
 * Lets the user pick a supervision level and then runs setup for it. The constructor draws two
 * level cards, and tapping a card's header or pressing Enter or Space on it calls Run with that
 * card's level. Run replaces the whole content with a progress view, since each Column call swaps
 * this control's Content. It then hands the level to the app orchestrator and either advances the
 * wizard or redraws as a failure card whose retry calls Run again with the remembered level. The
 * _running flag keeps a second Run from starting while one is still awaiting.
 */
using System;
using SolleTor.Keeper.Windows;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace SolleTor.Keeper.SimpleApp.Views.Steps;

using SolleTor.Keeper.SimpleApp.Ui;

/// <summary>
/// Pick the supervision level and turn it on. Two big cards, a "what this does" checklist under
/// each, then a progress view that ends in the next step or a failure card with a retry.
/// </summary>
public sealed class LevelStep : StepBase
{
    /// <summary>
    /// Set for the length of a run; Run returns at once while it is true, so a double tap, a key
    /// repeat or a second retry click cannot start two orchestrator runs.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Level of the latest run, kept so the failure card's retry reruns the same choice.
    /// </summary>
    private KeeperProtectionLevel _chosen;

    public LevelStep(IWizardHost host) : base(host)
    {
        // Starts on the choice screen; Run and ShowFailure later replace it by calling Column
        // again.
        RenderChoice();
    }

    private void RenderChoice()
    {
        var root = Column();
        root.Children.Add(Ui.Title("Pick a SolleTor supervision level", P));
        root.Children.Add(Ui.Sub(
            "Tap a level to turn it on. You can change this any time.", P));

        var row = new StackPanel { Spacing = 14, Margin = new Thickness(0, 22, 0, 0) };
        // Standard is listed first and is the only card given the recommended badge.
        row.Children.Add(BuildLevelCard(KeeperProtectionLevel.Standard, recommended: true,
            Icons.ShieldCheck(P.Accent), "Standard", "Everything most families need.",
            new[]
            {
                "Keeps your kids' accounts from installing or changing things",
                "Blocks risky programs and unknown downloads",
                "Keeps web limits working in Edge, Chrome and Brave",
                "Protects the computer's clock so time limits stay honest",
                "Repairs itself if anything is switched off",
            }));
        row.Children.Add(BuildLevelCard(KeeperProtectionLevel.Maximum, recommended: false,
            Icons.ShieldLock(P.Accent), "Maximum", "Standard, plus Windows recovery tricks are closed off.",
            new[]
            {
                "Everything in Standard",
                "Turns off Windows recovery mode, a common workaround — you'd use a recovery USB if the PC ever needs repair",
            }));
        root.Children.Add(row);

        // Back sits below both cards and asks the host to return to the previous step.
        root.Children.Add(BackRow());
    }

    /// <summary>
    /// Builds one clickable card: a header row (icon chip, optional badge, title, one-liner and a
    /// "Turn on" pill) over an Expander holding the checklist, with a tick beside each line. The
    /// level is captured by the event lambdas, so each card runs the level it was built for.
    /// </summary>
    private UIElement BuildLevelCard(
        KeeperProtectionLevel level,
        bool recommended,
        UIElement icon,
        string title,
        string oneLiner,
        string[] checklist)
    {
        var chip = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(11),
            Background = P.AccentSoft,
            Child = icon,
            VerticalAlignment = VerticalAlignment.Top,
        };

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Top, Spacing = 1 };
        if (recommended)
        {
            // The radius of 99 is larger than half the badge height, so the corners round into a
            // pill shape.
            text.Children.Add(new Border
            {
                Background = P.Accent,
                CornerRadius = new CornerRadius(99),
                Padding = new Thickness(10, 3, 10, 3),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 4),
                Child = new TextBlock
                {
                    Text = "RECOMMENDED",
                    FontFamily = Ui.TextFont,
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    CharacterSpacing = 60,
                    Foreground = P.AccentInk,
                },
            });
        }
        text.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = Ui.DisplayFont,
            FontSize = 19,
            FontWeight = FontWeights.SemiBold,
            Foreground = P.Ink,
        });
        text.Children.Add(new TextBlock
        {
            Text = oneLiner,
            FontFamily = Ui.TextFont,
            FontSize = 13.5,
            Foreground = P.Muted,
            TextWrapping = TextWrapping.Wrap,
        });

        // Kept as separate variables so the pointer handlers below can recolour the pill and its
        // text.
        var goText = new TextBlock
        {
            Text = "Turn on ›",
            FontFamily = Ui.TextFont,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = P.Accent,
        };
        var go = new Border
        {
            Background = P.AccentSoft,
            CornerRadius = new CornerRadius(99),
            Padding = new Thickness(16, 9, 16, 9),
            VerticalAlignment = VerticalAlignment.Top,
            Child = goText,
        };

        // Auto, star, auto: the chip and the pill take their natural width and the text column
        // gets the rest, so long one-liners wrap instead of pushing the pill off the right edge.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The gaps between columns come from right margins on the chip and the text block.
        chip.Margin = new Thickness(0, 0, 16, 0);
        text.Margin = new Thickness(0, 0, 12, 0);
        Grid.SetColumn(chip, 0);
        Grid.SetColumn(text, 1);
        Grid.SetColumn(go, 2);
        grid.Children.Add(chip);
        grid.Children.Add(text);
        grid.Children.Add(go);

        var list = new StackPanel { Spacing = 7, Margin = new Thickness(0, 10, 0, 2) };
        foreach (var line in checklist)
        {
            // Same auto-then-star layout for each line, so wrapped text stays indented past the
            // tick.
            var item = new Grid();
            item.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            item.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var tick = new TextBlock { Text = "✓", Foreground = P.Ok, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 10, 0) };
            var label = new TextBlock
            {
                Text = line,
                FontFamily = Ui.TextFont,
                FontSize = 13.5,
                Foreground = P.Muted,
                TextWrapping = TextWrapping.Wrap,
            };
            Grid.SetColumn(tick, 0);
            Grid.SetColumn(label, 1);
            item.Children.Add(tick);
            item.Children.Add(label);
            list.Children.Add(item);
        }

        var expander = new Expander
        {
            Header = new TextBlock
            {
                Text = "What this does",
                FontFamily = Ui.TextFont,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = P.Accent,
            },
            Content = list,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = Ui.Transparent,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(0, 12, 0, 0),
        };

        // The Expander sits outside the header grid, so opening or closing the checklist does not
        // reach the grid's Tapped handler and does not start a run.
        var stack = new StackPanel();
        stack.Children.Add(grid);
        stack.Children.Add(expander);

        // IsTabStop lets the card take keyboard focus, which the KeyDown handler needs for Enter
        // and Space to reach it.
        var card = new Border
        {
            Child = stack,
            Background = P.Card,
            BorderBrush = P.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(20),
            IsTabStop = true,
            UseSystemFocusVisuals = true,
        };

        // Tapping the card's header row or pressing Enter/Space on the card turns the level on.
        grid.Tapped += (_, _) => Run(level);
        card.KeyDown += (_, e) =>
        {
            if (e.Key is global::Windows.System.VirtualKey.Enter or global::Windows.System.VirtualKey.Space)
            {
                Run(level);
                // Marks the key as handled so it does not bubble on to parent controls.
                e.Handled = true;
            }
        };
        // Accent border and a filled "Turn on" button while the pointer is over the card.
        card.PointerEntered += (_, _) =>
        {
            card.BorderBrush = P.Accent;
            go.Background = P.Accent;
            goText.Foreground = P.AccentInk;
        };
        card.PointerExited += (_, _) =>
        {
            // Restores the resting brushes the card and pill were created with.
            card.BorderBrush = P.Line;
            go.Background = P.AccentSoft;
            goText.Foreground = P.Accent;
        };
        return card;
    }

    /// <summary>
    /// async void because it is called straight from event handlers; exceptions from the save, the
    /// orchestrator run or the first reload are caught below and shown on the failure card.
    /// </summary>
    private async void Run(KeeperProtectionLevel level)
    {
        if (_running)
        {
            return;
        }

        _running = true;
        _chosen = level;

        // Saved before the run starts (first thing in the try below, so a failed save is shown as a
        // failure), so the chosen level is on record even if the run throws or the app closes
        // partway through.
        Host.State.SelectedLevel = level;

        // Starting text; the Progress callback below overwrites it with each status the
        // orchestrator reports.
        var status = Ui.Caption("Checking the connection...", P);
        status.HorizontalAlignment = HorizontalAlignment.Center;
        status.FontSize = 14;

        // Calling Column here swaps the choice cards out for the progress view, so the cards
        // cannot be tapped again during the run.
        var root = Column();
        root.Children.Add(Ui.Title("Turning on supervision...", P));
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

        // Progress<T> captures the UI synchronization context when built here, so status updates
        // raised by the orchestrator are posted back to the UI thread, where setting Text is
        // allowed.
        var progress = new Progress<KeeperSetupProgress>(update => status.Text = update.StatusText);

        try
        {
            Host.SaveState();
            var result = await App.Instance.Orchestrator.RunAsync(level, progress);
            // State is reloaded after the run whether it succeeded or not, and again in the catch,
            // so Host.State is refreshed on every path out of the run.
            Host.ReloadState();

            if (result.Succeeded)
            {
                // On success the wizard moves on; return skips the failure card, and finally still
                // clears _running.
                Host.Advance();
                return;
            }

            // A result that did not succeed shows its own Message; a thrown exception shows the
            // exception's message instead.
            ShowFailure(result.Message);
        }
        catch (Exception ex)
        {
            Host.ReloadState();
            ShowFailure(ex.Message);
        }
        finally
        {
            // Cleared on every path so that a later Run, such as the retry button's, is not
            // ignored.
            _running = false;
        }
    }

    private void ShowFailure(string message)
    {
        var root = Column();
        root.Children.Add(Ui.Title("That didn't finish", P));
        // A null, empty or whitespace-only message falls back to a generic prompt, so the card is
        // never blank.
        root.Children.Add(new Border
        {
            Background = P.WarnBg,
            BorderBrush = P.WarnLine,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18, 14, 18, 14),
            Margin = new Thickness(0, 20, 0, 0),
            Child = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(message) ? "Something went wrong. Try again." : message,
                FontFamily = Ui.TextFont,
                FontSize = 14,
                Foreground = P.Ink,
                TextWrapping = TextWrapping.Wrap,
            },
        });

        var retry = Ui.PrimaryButton("Try again");
        // Retries with _chosen, which holds the level of the run that just failed.
        retry.Click += (_, _) => Run(_chosen);
        root.Children.Add(retry);
        root.Children.Add(BackRow());
    }
}
