/*
 * Renders the hand-off screen telling the person at the keyboard to sign out of the child's
 * account and sign in as the parent so setup can finish there. Names come from the host state's
 * ParentHandoff, with fallbacks when it or its fields are missing, and the view is built once in
 * the constructor. The footer either calls Host.ShowWhosParent or sends a beacon and signs the
 * current user out.
 */
using SolleTor.Keeper.SimpleApp.Ui;
using SolleTor.Keeper.Windows;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using static SolleTor.Keeper.SimpleApp.Ui.Ui;

namespace SolleTor.Keeper.SimpleApp.Views.Steps;

/// <summary>Setup has made the parent account; the child now has to sign out and the parent
/// has to sign in so setup can finish there.</summary>
public sealed class SignInAsParentStep : StepBase
{
    public SignInAsParentStep(IWizardHost host) : base(host) { Render(); }

    private void Render()
    {
        var intent = Host.State.ParentHandoff;
        // A null handoff or a blank parent name falls back to the word Parent; the ! only silences
        // the nullable warning, since the check before it already rules null out.
        var parent = !string.IsNullOrWhiteSpace(intent?.ParentUserName) ? intent!.ParentUserName : "Parent";
        // A blank or missing child name falls back to the current Windows user's name from
        // WindowsElevationHelper.
        var kid = !string.IsNullOrWhiteSpace(intent?.KidUserName) ? intent!.KidUserName : WindowsElevationHelper.GetCurrentUser().WindowsUserName;
        // With no handoff at all a password is assumed to have been set; this only changes how
        // step 2 ends.
        var setPassword = intent?.SetParentPassword ?? true;

        var root = Column();

        // The hero: a sign-in glyph in a soft accent tile.
        var hero = new Border
        {
            Width = 54, Height = 54, CornerRadius = new CornerRadius(27),
            Background = P.AccentSoft,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 18),
            Child = Icons.SignInArrow(P.Accent, 24),
        };
        root.Children.Add(hero);

        root.Children.Add(Title($"Sign in as {parent} to finish", P));
        root.Children.Add(Sub("Your parent account is ready. Setup continues there and picks up where you left off.", P));

        var guide = new StackPanel { Spacing = 14 };
        // Each step is a bold part plus a muted tail; the bold part carries its own trailing space
        // where the tail is a separate sentence.
        guide.Children.Add(StepRow(1, "Sign out of " + kid + ". ", "Use Sign out, not Switch user."));
        // setPassword picks step 2's tail: " with the password you just set." when true, otherwise
        // just ".".
        guide.Children.Add(StepRow(2, "Sign in as " + parent, setPassword ? " with the password you just set." : "."));
        guide.Children.Add(StepRow(3, "SolleTor setup opens by itself. ", "Windows may show a few welcome screens first."));

        var guideCard = Card(guide, P, 20);
        guideCard.Margin = new Thickness(0, 22, 0, 0);
        root.Children.Add(guideCard);

        var waiting = Ui.Ui.WarnBanner($"Until you finish, {kid} is still an administrator and SolleTor isn't supervising yet.", P);
        waiting.Margin = new Thickness(0, 16, 0, 0);
        root.Children.Add(waiting);

        var back = GhostButton("Back", P);
        back.Click += (_, _) => Host.ShowWhosParent();
        var signOutNow = CompactPrimaryButton("Sign out now");
        signOutNow.Click += (_, _) =>
        {
            // The beacon is sent before the sign-out call, since code after that call would race
            // the session ending.
            App.Instance.Beacon.Send("a-ho-signout");
            App.Instance.SessionManager.SignOutCurrentUser();
        };
        root.Children.Add(FooterBar(back, signOutNow));
    }

    /// <summary>
    /// Builds one numbered row with both Runs in the same TextBlock, so the bold and muted parts
    /// wrap as one paragraph beside the badge.
    /// </summary>
    private UIElement StepRow(int number, string boldText, string restText)
    {
        // Grid with Auto + Star so the text wraps beside the number badge.
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var badge = StepNumberBadge(number, P);
        var text = new TextBlock
        {
            FontFamily = TextFont, FontSize = 14.5, Foreground = P.Ink, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        text.Inlines.Add(new Run { Text = boldText, FontWeight = FontWeights.SemiBold });
        text.Inlines.Add(new Run { Text = restText, Foreground = P.Muted });
        Grid.SetColumn(badge, 0);
        Grid.SetColumn(text, 1);
        row.Children.Add(badge);
        row.Children.Add(text);
        return row;
    }
}
