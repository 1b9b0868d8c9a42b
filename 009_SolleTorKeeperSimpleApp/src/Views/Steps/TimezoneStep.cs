/*
 * Chooses the timezone the wizard saves: it starts from the id already approved in host state, or
 * the device's local zone, and shows that zone's display name on a card. The field _selectedId is
 * the shared state. The constructor seeds it, the combo box overwrites it, and Confirm writes it
 * to Host.State, saves and advances. Clicking Change sets _picking and calls Render again, which
 * swaps the Yes/Change buttons for a list of every system zone.
 */
using System;
using System.Linq;
using SolleTor.Keeper.Windows;
using SolleTor.Keeper.SimpleApp.Ui;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SolleTor.Keeper.SimpleApp.Views.Steps;

using Ui = SolleTor.Keeper.SimpleApp.Ui.Ui;

/// <summary>
/// Wizard step: "Is this your timezone?" Defaults to this device's local zone, or the zone
/// approved earlier, and lets the parent change it from a list.
/// </summary>
public sealed class TimezoneStep : StepBase
{
    /// <summary>
    /// Starts false and only Change sets it true; nothing in this class sets it back.
    /// </summary>
    private bool _picking;
    /// <summary>
    /// Id of the zone to approve. It is persisted only by Confirm.
    /// </summary>
    private string _selectedId;

    public TimezoneStep(IWizardHost host) : base(host)
    {
        // A null, empty or whitespace-only approved id falls back to the local zone's id.
        _selectedId = string.IsNullOrWhiteSpace(host.State.ApprovedTimeZoneId)
            ? TimeZoneInfo.Local.Id
            : host.State.ApprovedTimeZoneId;
        Render();
    }

    private void Render()
    {
        var column = Column();
        column.Children.Add(Ui.Title("We'll keep this computer's clock honest.", P));
        column.Children.Add(Ui.Sub("Is this your timezone?", P));

        // Read once per Render. Later combo selections update only _selectedId, so this card keeps
        // the name from the last render.
        var friendlyName = FriendlyName(_selectedId);
        var detectedCard = Ui.Card(new TextBlock
        {
            Text = friendlyName,
            FontFamily = Ui.TextFont,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = P.Ink,
            TextWrapping = TextWrapping.Wrap
        }, P, radius: 20);
        detectedCard.Margin = new Thickness(0, 24, 0, 0);
        column.Children.Add(detectedCard);

        if (_picking)
        {
            // The full list, sorted by UTC offset and then by name.
            var combo = Ui.Combo();
            // BaseUtcOffset ignores daylight saving, so a -05:00 zone always sorts before a +01:00
            // one. Zones with equal offsets are ordered by display name, ignoring case.
            var zones = TimeZoneInfo.GetSystemTimeZones()
                .OrderBy(z => z.BaseUtcOffset)
                .ThenBy(z => z.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            foreach (var zone in zones)
            {
                combo.Items.Add(new ComboBoxItem { Content = zone.DisplayName, Tag = zone.Id });
            }
            // An id with no match gives -1. Math.Max then shows the first zone, but _selectedId
            // keeps the unmatched id until the user actually picks one.
            var index = zones.FindIndex(z => string.Equals(z.Id, _selectedId, StringComparison.OrdinalIgnoreCase));
            combo.SelectedIndex = Math.Max(0, index);
            // Subscribed after SelectedIndex is set, so the initial selection does not fire this
            // handler.
            combo.SelectionChanged += (_, _) =>
            {
                // Tag carries zone.Id. A null or unexpected selection leaves _selectedId
                // unchanged.
                if (combo.SelectedItem is ComboBoxItem item && item.Tag is string id)
                {
                    _selectedId = id;
                }
            };
            combo.Margin = new Thickness(0, 14, 0, 0);
            column.Children.Add(combo);

            var useThis = Ui.PrimaryButton("Use this timezone");
            useThis.Click += (_, _) => Confirm();
            column.Children.Add(useThis);
        }
        else
        {
            var yes = Ui.PrimaryButton("Yes, that's right");
            yes.Click += (_, _) => Confirm();
            column.Children.Add(yes);

            var change = Ui.GhostButton("Change", P);
            change.HorizontalAlignment = HorizontalAlignment.Center;
            change.Margin = new Thickness(0, 8, 0, 0);
            change.Click += (_, _) => { _picking = true; Render(); };
            column.Children.Add(change);
        }

        column.Children.Add(BackRow());
    }

    private void Confirm()
    {
        // State is written, then saved, then the wizard advances, so the next step sees the saved
        // id.
        Host.State.ApprovedTimeZoneId = _selectedId;
        Host.SaveState();
        Host.Advance();
    }

    private static string FriendlyName(string id)
    {
        try
        {
            // Only TimeZoneNotFoundException and InvalidTimeZoneException are caught; any other
            // exception propagates to Render. In those two cases the raw id is shown instead of a
            // display name.
            return TimeZoneInfo.FindSystemTimeZoneById(id).DisplayName;
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return id;
        }
    }
}
