/*
 * Builds the welcome-back screen from Host.State.ParentHandoff and the current pairing status,
 * then lists numbered "Up next" rows. A pairing row appears only when the PC is not already
 * paired. The rows that follow depend on whether the handoff named a child account. The view is
 * built once, in the constructor. Continue sends a beacon event and then passes control to
 * Host.ContinueFromWelcomeBack.
 */
using SolleTor.Keeper.Windows;
using SolleTor.Keeper.SimpleApp.Ui;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;

namespace SolleTor.Keeper.SimpleApp.Views.Steps;

using Ui = SolleTor.Keeper.SimpleApp.Ui.Ui;

/// <summary>
/// Shown when the parent administrator is already signed in: announces that the account is
/// ready and lists what setup will do next.
/// </summary>
public sealed class WelcomeBackStep : StepBase
{
    public WelcomeBackStep(IWizardHost host) : base(host)
    {
        Render();
    }

    private void Render()
    {
        // The handoff may be null. Both name checks below use ?. so that a null handoff takes the
        // fallback paths.
        var handoff = Host.State.ParentHandoff;
        // A missing handoff or a blank parent name falls back to the current Windows user name.
        var parentName = string.IsNullOrWhiteSpace(handoff?.ParentUserName)
            ? WindowsElevationHelper.GetCurrentUser().WindowsUserName
            : handoff.ParentUserName;
        // A blank child name becomes null, so one IsNullOrWhiteSpace check later chooses between
        // the two sets of rows.
        var kidName = string.IsNullOrWhiteSpace(handoff?.KidUserName) ? null : handoff.KidUserName;
        var remote = App.Instance.RemoteClient;
        // Either a live parent session or a non-blank stored remote device id counts as paired.
        // Either one alone drops the "Pair this PC" row.
        var paired = remote.HasParentSession || !string.IsNullOrWhiteSpace(CompanionConfiguration.GetRemoteDeviceId());

        var column = Column();

        // A corner radius of 27, half of the 54-pixel size, makes this badge a circle.
        var badge = new Border
        {
            Width = 54,
            Height = 54,
            CornerRadius = new CornerRadius(27),
            Background = P.AccentSoft,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 18),
            Child = Icons.ShieldCheck(P.Accent, 26)
        };
        column.Children.Add(badge);

        // parentName comes from the handoff or the Windows user, so the greeting always has a
        // name.
        column.Children.Add(Ui.Title("Welcome back, " + parentName, P));
        column.Children.Add(Ui.Sub("You're signed in to your parent administrator account. Let's continue setting up SolleTor.", P));

        var okBanner = Ui.InfoBanner(parentName + " is ready as this PC's administrator.", P, "Account ready. ", "\uE73E");
        okBanner.Margin = new Thickness(0, 20, 0, 0);
        column.Children.Add(okBanner);

        var steps = new StackPanel { Spacing = 12 };
        steps.Children.Add(new TextBlock
        {
            Text = "Up next",
            FontFamily = Ui.TextFont,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = P.Muted
        });
        // Post-increment numbers the rows without gaps. When not paired, the rows are 1, 2 and 3.
        // When paired, the pairing row is skipped and the other two become 1 and 2.
        var number = 1;
        if (!paired)
        {
            steps.Children.Add(StepRow(number++, "Pair this PC. ", "Connect it to your SolleTor parent account with a 6-digit code."));
        }
        // With a named child the rows describe that child's account. Otherwise they ask the parent
        // to choose administrators and kids.
        if (!string.IsNullOrWhiteSpace(kidName))
        {
            steps.Children.Add(StepRow(number++, "Set up " + kidName + ". ", kidName + " is already marked to become a Standard child account."));
            steps.Children.Add(StepRow(number++, "Turn on supervision. ", "Choose web monitoring, timezone, and supervision level. " + kidName + " becomes a Standard account automatically."));
        }
        else
        {
            steps.Children.Add(StepRow(number++, "Choose administrators and kids. ", "Pick who stays an administrator and which accounts your kids use."));
            steps.Children.Add(StepRow(number++, "Turn on supervision. ", "Pick web monitoring, timezone, and supervision level to finish."));
        }

        var card = Ui.Card(steps, P, radius: 20);
        card.Margin = new Thickness(0, 16, 0, 0);
        column.Children.Add(card);

        var cont = Ui.PrimaryButton("Continue");
        cont.Margin = new Thickness(0, 24, 0, 0);
        cont.Click += (_, _) =>
        {
            // The event is sent before the host changes step, and its string is passed as is.
            App.Instance.Beacon.Send("a-ho-resume");
            Host.ContinueFromWelcomeBack();
        };
        column.Children.Add(cont);
    }

    private UIElement StepRow(int number, string boldText, string restText)
    {
        // An Auto-width first column sizes to the number badge. The star column gives the
        // remaining width to the wrapping text.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var badge = Ui.StepNumberBadge(number, P);
        var text = new TextBlock
        {
            FontFamily = Ui.TextFont,
            FontSize = 14.5,
            Foreground = P.Ink,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Callers end the bold text with a space, so the two runs read as one sentence. The second
        // run overrides the foreground to the muted colour.
        text.Inlines.Add(new Run { Text = boldText, FontWeight = FontWeights.SemiBold });
        text.Inlines.Add(new Run { Text = restText, Foreground = P.Muted });

        // Column 0 is already the default; setting it makes the two-column layout explicit.
        Grid.SetColumn(badge, 0);
        Grid.SetColumn(text, 1);
        grid.Children.Add(badge);
        grid.Children.Add(text);
        return grid;
    }
}
