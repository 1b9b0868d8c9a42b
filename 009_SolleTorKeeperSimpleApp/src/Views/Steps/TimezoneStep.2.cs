/*
 * Asks the user to confirm a timezone and stores it in wizard state before advancing. The zone
 * starts as the previously approved id or the machine's local zone. Render draws either a confirm
 * button with a Change link or, after Change, a sorted list of system zones. Both buttons call
 * Confirm, which saves _selectedId and moves to the next step.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SolleTor.Keeper.SimpleApp.Views.Steps;

using SolleTor.Keeper.SimpleApp.Ui;

/// <summary>
/// "Is this your timezone?" — the machine's zone (or the one approved earlier), shown up front,
/// one click to accept. "Change" opens the system zone list and confirms from there.
/// </summary>
public sealed class TimezoneStep : StepBase
{
    /// <summary>
    /// Switched on by Change and never turned off here, so once picking starts every rerender shows
    /// the list.
    /// </summary>
    private bool _picking;
    /// <summary>
    /// Zone id that Confirm stores; changed only by the list's selection handler.
    /// </summary>
    private string _selectedId;

    public TimezoneStep(IWizardHost host) : base(host)
    {
        // A whitespace-only approved id counts as none and falls back to the local zone.
        _selectedId = string.IsNullOrWhiteSpace(Host.State.ApprovedTimeZoneId)
            ? TimeZoneInfo.Local.Id
            : Host.State.ApprovedTimeZoneId;

        Render();
    }

    private void Render()
    {
        var root = Column();
        root.Children.Add(Ui.Title("We'll keep this computer's clock honest.", P));
        root.Children.Add(Ui.Sub("Is this your timezone?", P));

        // The card shows the zone chosen before the list opened; picking in the list does not
        // redraw it.
        var card = Ui.Card(new TextBlock
        {
            Text = FriendlyName(_selectedId),
            FontFamily = Ui.TextFont,
            FontSize = 16,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = P.Ink,
            TextWrapping = TextWrapping.Wrap,
        }, P);
        card.Margin = new Thickness(0, 24, 0, 0);
        root.Children.Add(card);

        if (_picking)
        {
            var combo = Ui.Combo();
            // Sorted by base UTC offset, then by display name ignoring case, so a UTC-05:00 zone
            // is listed before any UTC+01:00 zone.
            var zones = TimeZoneInfo.GetSystemTimeZones()
                .OrderBy(z => z.BaseUtcOffset)
                .ThenBy(z => z.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            foreach (var zone in zones)
            {
                combo.Items.Add(new ComboBoxItem { Content = zone.DisplayName, Tag = zone.Id });
            }
            // FindIndex returns -1 when the id is not in the list; Math.Max turns that into 0, the
            // first zone.
            combo.SelectedIndex = Math.Max(
                0,
                zones.FindIndex(
                    z => string.Equals(z.Id, _selectedId, StringComparison.OrdinalIgnoreCase)));

            // Attached after the initial index is set, so only the user's own pick writes to
            // _selectedId.
            combo.SelectionChanged += (_, _) =>
            {
                if (combo.SelectedItem is ComboBoxItem item && item.Tag is string id)
                {
                    _selectedId = id;
                }
            };

            combo.Margin = new Thickness(0, 14, 0, 0);
            root.Children.Add(combo);

            var use = Ui.PrimaryButton("Use this timezone");
            use.Click += (_, _) => Confirm();
            root.Children.Add(use);
        }
        else
        {
            var use = Ui.PrimaryButton("Yes, that's right");
            use.Click += (_, _) => Confirm();
            root.Children.Add(use);

            var change = Ui.GhostButton("Change", P);
            change.HorizontalAlignment = HorizontalAlignment.Center;
            change.Margin = new Thickness(0, 8, 0, 0);
            change.Click += (_, _) =>
            {
                // Render rebuilds the whole content through Column, replacing the confirm view
                // with the list.
                _picking = true;
                Render();
            };
            root.Children.Add(change);
        }

        root.Children.Add(BackRow());
    }

    private void Confirm()
    {
        // The id is written and saved before Advance, so the approved zone is stored before the
        // next step is shown.
        Host.State.ApprovedTimeZoneId = _selectedId;
        Host.SaveState();
        Host.Advance();
    }

    /// <summary>Resolve the zone id to a name the viewer recognises.</summary>
    private static string FriendlyName(string id)
    {
        try
        {
            // FindSystemTimeZoneById throws for an unknown or invalid id, which the filter below
            // catches.
            return TimeZoneInfo.FindSystemTimeZoneById(id).DisplayName;
        }
        catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // Fall back to the raw id rather than a blank card — the confirm itself still works.
            return id;
        }
    }
}
