/*
 * Renders one card per entry in Host.State.Children, each with a pair of radio buttons for that
 * child's web-monitoring level. Each pair starts checked from KeeperWebMonitoring.Normalize of the
 * child's stored value. Checking a radio writes "sites" or "off" onto the child and saves host
 * state at once, so the Next button only advances. A radio group name derived from the row index
 * keeps each child's pair independent of the other rows.
 */
using SolleTor.Keeper.Windows;
using SolleTor.Keeper.SimpleApp.Ui;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SolleTor.Keeper.SimpleApp.Views.Steps;

using Ui = SolleTor.Keeper.SimpleApp.Ui.Ui;

/// <summary>
/// Wizard step: "Web monitoring". One row per child with a pair of radio buttons:
/// "Sites" shows which sites the child uses, "Off" records no site list.
/// </summary>
public sealed class WebMonitoringStep : StepBase
{
    /// <summary>
    /// A fixed first column lines up every row's radio pair at the same x position. Nicknames
    /// longer than this are trimmed with an ellipsis.
    /// </summary>
    private static readonly GridLength NameWidth = new(190);

    public WebMonitoringStep(IWizardHost host) : base(host)
    {
        Render();
    }

    private void Render()
    {
        var column = Column();
        column.Children.Add(Ui.Title("Web monitoring", P));
        column.Children.Add(Ui.Sub("Choose what you see about the sites each child visits. You can change this any time.", P));

        var list = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(0, 22, 0, 0)
        };
        // The loop index feeds BuildRow's group name. An empty Children list renders no rows, but
        // the hints and Next still appear.
        for (var i = 0; i < Host.State.Children.Count; i++)
        {
            list.Children.Add(BuildRow(Host.State.Children[i], i));
        }
        column.Children.Add(list);

        var hint = new StackPanel { Spacing = 4, Margin = new Thickness(0, 18, 0, 0) };
        hint.Children.Add(Ui.Caption("Sites: see which sites they use and for how long.", P));
        hint.Children.Add(Ui.Caption("Off: no site list. Your site blocks and limits still work.", P));
        column.Children.Add(hint);

        var next = Ui.PrimaryButton("Next");
        // Nothing is saved here; each radio click has already saved through Pick.
        next.Click += (_, _) => Host.Advance();
        column.Children.Add(next);
        column.Children.Add(BackRow());
    }

    private UIElement BuildRow(KeeperSetupChildIntent child, int index)
    {
        // Only the exact strings "sites" and "off" check a radio. Any other normalized value
        // leaves both radios unchecked until the user picks one.
        var value = KeeperWebMonitoring.Normalize(child.WebMonitoring);
        // Radio buttons sharing a GroupName are mutually exclusive. Naming the group per row
        // (web-monitoring-0, web-monitoring-1, and so on) stops a click in one row from unchecking
        // another row's choice.
        var group = $"web-monitoring-{index}";
        var sitesRadio = new RadioButton
        {
            GroupName = group,
            IsChecked = value == "sites",
            Content = SitesLabel()
        };
        var offRadio = new RadioButton
        {
            GroupName = group,
            IsChecked = value == "off",
            Content = "Off"
        };
        // Attached after IsChecked is set in the initializers, so building the row does not call
        // Pick or save. Checked fires only on the radio that becomes checked, so the other radio
        // in the pair needs no Unchecked handler.
        sitesRadio.Checked += (_, _) => Pick(child, "sites");
        offRadio.Checked += (_, _) => Pick(child, "off");

        var nameText = new TextBlock
        {
            Text = child.Nickname,
            FontFamily = Ui.TextFont,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = P.Ink,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        var choices = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 18
        };
        choices.Children.Add(sitesRadio);
        choices.Children.Add(offRadio);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = NameWidth });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // nameText needs no SetColumn call because the default column is 0.
        Grid.SetColumn(choices, 1);
        grid.Children.Add(nameText);
        grid.Children.Add(choices);

        return Ui.Card(grid, P, radius: 14);
    }

    // The "Sites" choice combines its caption with a Recommended badge inside its radio label.
    private UIElement SitesLabel()
    {
        var label = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 8
        };
        label.Children.Add(new TextBlock { Text = "Sites", VerticalAlignment = VerticalAlignment.Center });
        // A corner radius far above half the badge's height gives it fully rounded, pill-shaped
        // ends.
        label.Children.Add(new Border
        {
            Background = P.Accent,
            CornerRadius = new CornerRadius(99),
            Padding = new Thickness(10, 3, 10, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "RECOMMENDED",
                FontFamily = Ui.TextFont,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                CharacterSpacing = 60,
                Foreground = P.AccentInk
            }
        });
        return label;
    }

    /// <summary>
    /// Runs on every checked change: it writes the level onto the child passed in from BuildRow and
    /// saves the whole host state each time.
    /// </summary>
    private void Pick(KeeperSetupChildIntent child, string level)
    {
        child.WebMonitoring = level;
        Host.SaveState();
    }
}
