/*
 * Renders the wizard's last screen, confirming that supervision is on. When a saved handoff has a
 * kid name, the subtitle names the kid and a summary card of four checked rows follows. Otherwise,
 * one instruction card is shown for each child who got a new Windows account. A note appears when
 * the freshly loaded state store reports a pending child sync. The single button calls
 * Host.FinishToHome.
 */
using System.Linq;
using SolleTor.Keeper.SimpleApp.Ui;
using SolleTor.Keeper.Windows;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SolleTor.Keeper.SimpleApp.Views.Steps;

public sealed class DoneStep : StepBase
{
    public DoneStep(IWizardHost host) : base(host)
    {
        Render();
    }

    private void Render()
    {
        var stack = Column();

        // Read once and used for the subtitle, the choice between the summary card and the child
        // cards, and the button label.
        var handoff = Host.State.ParentHandoff;
        var shield = new Border
        {
            Width = 74,
            Height = 74,
            CornerRadius = new CornerRadius(37),
            Background = P.OkSoft,
            Child = Icons.ShieldCheck(P.Ok, 38),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 20, 0, 22)
        };
        stack.Children.Add(shield);
        stack.Children.Add(Ui.Ui.Title("Supervision is on", P));
        stack.Children.Add(Ui.Ui.Sub(
            handoff != null && !string.IsNullOrWhiteSpace(handoff.KidUserName)
                ? $"Manage {handoff.KidUserName}'s time from the SolleTor app on your phone."
                : "Set screen-time limits in the SolleTor app on your phone.",
            P));

        // Checks the stored state loaded again through the state store, not Host.State.
        if (App.Instance.StateStore.Load().PendingChildSync)
        {
            var pendingNote = Ui.Ui.Caption(
                "Your kids' profiles will finish connecting when this computer is back online.",
                P);
            pendingNote.HorizontalAlignment = HorizontalAlignment.Center;
            pendingNote.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(pendingNote);
        }

        if (handoff != null && !string.IsNullOrWhiteSpace(handoff.KidUserName))
        {
            stack.Children.Add(BuildHandoffSummaryCard(handoff));
        }
        else
        {
            // Only children marked to get a new Windows account who also have a non-blank user
            // name produce a card. If none qualify, nothing is added.
            var newChildAccounts = Host.State.Children
                .Where(child => child.CreateNewWindowsAccount && !string.IsNullOrWhiteSpace(child.WindowsUserName))
                .ToList();

            if (newChildAccounts.Count > 0)
            {
                var instructions = new StackPanel
                {
                    Spacing = 8,
                    Margin = new Thickness(0, 22, 0, 0)
                };

                foreach (var child in newChildAccounts)
                {
                    var line = new TextBlock
                    {
                        Text = $"Have {child.Nickname} sign in with the new '{child.WindowsUserName}' account.",
                        FontFamily = Ui.Ui.TextFont,
                        FontSize = 14,
                        Foreground = P.Ink,
                        TextWrapping = TextWrapping.Wrap
                    };
                    instructions.Children.Add(Ui.Ui.Card(line, P, 16));
                }

                stack.Children.Add(instructions);
            }
        }

        // The label depends only on the handoff being non-null. A handoff with a blank kid name
        // therefore still shows "Done", even though the per-child cards are shown.
        var closeButton = Ui.Ui.PrimaryButton(handoff != null ? "Done" : "Go to SolleTor Keeper");
        closeButton.Click += (_, _) => Host.FinishToHome();

        stack.Children.Add(closeButton);
    }

    private UIElement BuildHandoffSummaryCard(KeeperParentHandoffState handoff)
    {
        // A blank parent name falls back to "Parent". The kid name is not checked again because
        // the caller only gets here with a non-blank one.
        var parent = !string.IsNullOrWhiteSpace(handoff.ParentUserName)
            ? handoff.ParentUserName
            : "Parent";
        var kid = handoff.KidUserName;

        var stack = new StackPanel { Spacing = 14 };
        stack.Children.Add(SummaryRow(
            parent + " is an administrator",
            "You can install apps and change SolleTor"));
        stack.Children.Add(Divider());
        stack.Children.Add(SummaryRow(
            kid + " is a standard account",
            "Your kid can't turn SolleTor off"));
        stack.Children.Add(Divider());
        stack.Children.Add(SummaryRow(
            kid + " is supervised",
            "Limits apply the next time " + kid + " signs in"));
        stack.Children.Add(Divider());
        stack.Children.Add(SummaryRow(
            "SolleTor is running",
            "Keeper services and Web Guard"));

        var card = Ui.Ui.Card(stack, P, 20);
        card.Margin = new Thickness(0, 22, 0, 0);
        return card;
    }

    /// <summary>
    /// Two columns: the badge sits in the auto-width left column and the title over caption fills
    /// the remaining width.
    /// </summary>
    private UIElement SummaryRow(string title, string subtitle)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var badge = Ui.Ui.GreenCheckBadge(P, 22);

        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = Ui.Ui.TextFont,
            FontSize = 14.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = P.Ink
        });
        text.Children.Add(Ui.Ui.Caption(subtitle, P));

        Grid.SetColumn(badge, 0);
        Grid.SetColumn(text, 1);
        grid.Children.Add(badge);
        grid.Children.Add(text);
        return grid;
    }

    /// <summary>
    /// A one-unit-high line in the Hair brush that stretches across the card to separate summary
    /// rows.
    /// </summary>
    private UIElement Divider()
    {
        return new Border
        {
            Height = 1,
            Background = P.Hair,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
    }
}
