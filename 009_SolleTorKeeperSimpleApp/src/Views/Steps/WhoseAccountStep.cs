/*
 * Builds the first wizard step, which shows the signed-in Windows user and offers two cards: the
 * account is the parent's, or it is the child's. The constructor reads the current user's SID and
 * name once, then builds the whole visual tree. Every piece of text that names the account uses
 * that same stored name. Each choice card sends a setup beacon and then hands control to the
 * wizard host. The parent card passes the stored SID to the host, while the child card moves the
 * host to the parent-account setup. The Close button in the footer closes the main window.
 */
using System;
using SolleTor.Keeper.SimpleApp.Ui;
using SolleTor.Keeper.SimpleApp.Views;
using SolleTor.Keeper.Windows;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace SolleTor.Keeper.SimpleApp.Views.Steps;

/// <summary>
/// Asks whether the signed-in Windows account belongs to the parent or to the child.
/// Choosing the parent confirms the current account as the parent's; choosing the
/// child moves on to setting up a separate parent account.
/// </summary>
public sealed class WhoseAccountStep : StepBase
{
    /// <summary>
    /// Set once in the constructor and used only when the parent card is chosen, so the host
    /// confirms the same account the user saw named on screen.
    /// </summary>
    private readonly string _currentSid;
    private readonly string _currentUserName;

    /// <summary>
    /// The user lookup must come before Render, because every label and both card descriptions read
    /// _currentUserName.
    /// </summary>
    public WhoseAccountStep(IWizardHost host) : base(host)
    {
        (_currentSid, _currentUserName) = WindowsElevationHelper.GetCurrentUser();
        Render();
    }

    private void Render()
    {
        var stack = Column();

        stack.Children.Add(Ui.Ui.Title("Whose account is this?", P));

        TextBlock intro = new()
        {
            FontFamily = Ui.Ui.TextFont,
            FontSize = 14.5,
            Foreground = P.Muted,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Left,
            TextAlignment = TextAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0)
        };
        // The intro is three runs so that only the account name is drawn semibold in the ink
        // colour, between two muted sentence parts.
        intro.Inlines.Add(new Run { Text = "You're signed in to Windows as " });
        intro.Inlines.Add(new Run { Text = _currentUserName, FontWeight = FontWeights.SemiBold, Foreground = P.Ink });
        intro.Inlines.Add(new Run { Text = ". SolleTor needs to know if this account is yours or your kid's." });
        stack.Children.Add(intro);

        stack.Children.Add(BuildCurrentAccountCard());
        stack.Children.Add(BuildChoiceRow());

        // The warning names the account so it reads as advice about this specific user, and its
        // top margin separates it from the choice row.
        Border warning = Ui.Ui.WarnBanner("A kid who is an admin can turn SolleTor off. If " + _currentUserName + " is your kid's, choose the second option.", P);
        warning.Margin = new Thickness(0, 18, 0, 0);
        stack.Children.Add(warning);

        Button closeButton = Ui.Ui.GhostButton("Close", P);
        // Closing the main window leaves setup entirely rather than stepping back in the wizard.
        closeButton.Click += (_, _) => App.Instance.MainWindow.Close();
        TextBlock caption = Ui.Ui.Caption("Step 1 of 7 · Your account", P, null);

        stack.Children.Add(Ui.Ui.FooterBar(closeButton, caption));
    }

    private UIElement BuildCurrentAccountCard()
    {
        Grid row = new() { ColumnSpacing = 14 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        Border avatar = Ui.Ui.AvatarBadge(_currentUserName, P, 38);
        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        textStack.Children.Add(new TextBlock
        {
            Text = _currentUserName,
            FontFamily = Ui.Ui.TextFont,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = P.Ink
        });
        // This caption is fixed text and is not read from the account.
        textStack.Children.Add(Ui.Ui.Caption("Signed in now · Administrator", P, null));

        Grid.SetColumn(avatar, 0);
        Grid.SetColumn(textStack, 1);
        row.Children.Add(avatar);
        row.Children.Add(textStack);

        Border card = Ui.Ui.Card(row, P, 16);
        card.Margin = new Thickness(0, 22, 0, 0);
        return card;
    }

    private UIElement BuildChoiceRow()
    {
        Grid row = new() { Margin = new Thickness(0, 14, 0, 0), ColumnSpacing = 14 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The two cards pass different first arguments to AccountOwnership, so the beacon records
        // which choice was made before the host acts on it.
        FrameworkElement parentCard = BuildChoiceCard(Icons.PersonOutline(P.Accent, 22), "This is my account", "I'm the parent. " + _currentUserName + " stays an admin and you'll pick your kid's account next.",
            emphasized: false, onActivate: () =>
        {
            App.Instance.Beacon.Send(SetupBeacon.AccountOwnership(true, true));
            Host.ConfirmSelfAsParent(_currentSid);
        });

        // This card is emphasized, so it starts with the accent border instead of the plain line
        // colour.
        FrameworkElement kidCard = BuildChoiceCard(Icons.ShieldLock(P.Accent, 22), "This is my kid's account", _currentUserName + " belongs to my kid. You'll set up a parent account and finish setup there.",
            emphasized: true, onActivate: () =>
        {
            App.Instance.Beacon.Send(SetupBeacon.AccountOwnership(false, true));
            Host.ShowWhosParent();
        });

        Grid.SetColumn(parentCard, 0);
        Grid.SetColumn(kidCard, 1);
        row.Children.Add(parentCard);
        row.Children.Add(kidCard);
        return row;
    }

    private FrameworkElement BuildChoiceCard(UIElement icon, string title, string description, bool emphasized, Action onActivate)
    {
        var content = new StackPanel { Spacing = 8 };
        // Only a FrameworkElement has HorizontalAlignment; any other UIElement is added with its
        // default layout.
        if (icon is FrameworkElement iconElement)
        {
            iconElement.HorizontalAlignment = HorizontalAlignment.Left;
        }
        content.Children.Add(icon);
        content.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = Ui.Ui.TextFont,
            FontSize = 15.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = P.Ink,
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(new TextBlock
        {
            Text = description,
            FontFamily = Ui.Ui.TextFont,
            FontSize = 13.5,
            Foreground = P.Muted,
            TextWrapping = TextWrapping.Wrap
        });

        // The resting brush and thickness are captured here so PointerExited can restore the exact
        // starting look for emphasized and plain cards alike.
        Brush restBorder = emphasized ? P.Accent : P.Line;
        Thickness restThickness = emphasized ? new Thickness(1.5) : new Thickness(1);

        Border card = new()
        {
            Child = content,
            Background = P.Card,
            BorderBrush = restBorder,
            BorderThickness = restThickness,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18),
            IsTabStop = true,
            UseSystemFocusVisuals = true
        };
        // Tapping and pressing Enter or Space run the same action, so mouse, touch and keyboard
        // users all reach the same host call.
        card.Tapped += (_, _) => onActivate();
        card.KeyDown += (_, e) =>
        {
            if (e.Key is VirtualKey.Enter or VirtualKey.Space)
            {
                onActivate();
                // Marking the key as handled stops the keypress from reaching parent elements
                // after the choice has been acted on.
                e.Handled = true;
            }
        };

        // On hover every card takes the accent border at 1.5, so the emphasized card looks the
        // same while the plain card is highlighted.
        card.PointerEntered += (_, _) =>
        {
            card.BorderBrush = P.Accent;
            card.BorderThickness = new Thickness(1.5);
        };
        card.PointerExited += (_, _) =>
        {
            card.BorderBrush = restBorder;
            card.BorderThickness = restThickness;
        };

        return card;
    }
}
