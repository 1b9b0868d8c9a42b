/*
 * A wizard step where the signed-in user chooses which members of the local Administrators group
 * keep admin rights. The constructor reads the current Windows identity and the group's members,
 * and makes sure the user is in the list. It then picks which members start switched on, saves,
 * and draws the rows. Each accepted switch change updates `_kept` and calls `PersistIntent`, which
 * writes the parent identity and the approved and removed SID lists into the host's shared state
 * and saves it.
 */
using SolleTor.Keeper.SimpleApp.Ui;
using SolleTor.Keeper.SimpleApp.Views;
using SolleTor.Keeper.Windows;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SolleTor.Keeper.SimpleApp.Views.Steps;

/// <summary>
/// Establishes who administers this computer before any child accounts and supervision are configured.
/// </summary>
public sealed class AdminsStep : StepBase
{
    /// <summary>
    /// This is empty when the current identity has no user SID; `IsParent` then matches nobody and
    /// the parent row is not inserted.
    /// </summary>
    private readonly string _parentSid;
    private readonly string _parentName;
    /// <summary>
    /// These are the rows shown, in order; the constructor may insert the parent at index 0.
    /// </summary>
    private readonly List<LocalAccountInfo> _members;
    /// <summary>
    /// These are the SIDs currently switched to Admin, compared case-insensitively; `PersistIntent`
    /// derives both persisted lists from this set.
    /// </summary>
    private readonly HashSet<string> _kept = new(StringComparer.OrdinalIgnoreCase);

    public AdminsStep(IWizardHost host) : base(host)
    {
        var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        _parentSid = identity.User?.Value ?? string.Empty;
        _parentName = ShortName(identity.Name);

        // Members whose SID ends in "-500" (ordinal match) are dropped, so they get no row and
        // appear in neither persisted list.
        _members = App.Instance.AccountService.GetAdministratorsMembers()
            .Where(member => !member.Sid.EndsWith("-500", StringComparison.Ordinal))
            .ToList();

        // If the current user is not already a listed member, they are added at the top so they
        // always have a row.
        if (!string.IsNullOrWhiteSpace(_parentSid) && !_members.Any(member => string.Equals(member.Sid, _parentSid, StringComparison.OrdinalIgnoreCase)))
            _members.Insert(0, new LocalAccountInfo(_parentName, _parentSid));

        // Existing admins stay admins unless the parent deliberately turns them off.
        var approved = Host.State.ApprovedAdminSids;
        foreach (var member in _members)
        {
            // An empty approved list counts as a first visit and keeps everyone. Otherwise only
            // the previously approved SIDs and the parent are kept. For example, with approved [A]
            // and members parent, A and B, the kept set is parent and A, so B starts as Standard.
            if (approved.Count == 0 || approved.Contains(member.Sid, StringComparer.OrdinalIgnoreCase) || IsParent(member))
                _kept.Add(member.Sid);
        }

        // Saving right away records the parent identity and lists even if the user presses Next
        // without touching a switch.
        PersistIntent();
        Render();
    }

    private void Render()
    {
        var column = Column();
        column.Children.Add(Ui.Ui.Title("Your account & admins", P));
        column.Children.Add(Ui.Ui.Sub("Everyone not on this list won't be able to install software or change settings on this computer.", P));
        column.Children.Add(BuildParentCard());
        column.Children.Add(BuildAdminList());

        var next = Ui.Ui.PrimaryButton("Next");
        next.Click += (_, _) => Host.Advance();
        column.Children.Add(next);
        column.Children.Add(BackRow());
    }

    private UIElement BuildParentCard()
    {
        var body = new StackPanel { Spacing = 4 };
        body.Children.Add(Ui.Ui.Label("This is you", P));
        body.Children.Add(new TextBlock { Text = _parentName, FontFamily = Ui.Ui.TextFont, FontSize = 16, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = P.Ink });
        body.Children.Add(Ui.Ui.Caption("You'll stay in charge of this computer.", P));
        var card = Ui.Ui.Card(body, P, 20);
        card.Margin = new Thickness(0, 24, 0, 0);
        return card;
    }

    private UIElement BuildAdminList()
    {
        var list = new StackPanel { Spacing = 10, Margin = new Thickness(0, 16, 0, 0) };
        list.Children.Add(Ui.Ui.Label("Who can manage this computer", P));
        foreach (var member in _members)
            list.Children.Add(BuildAdminRow(member));

        return list;
    }

    private UIElement BuildAdminRow(LocalAccountInfo member)
    {
        var isParent = IsParent(member);

        // The parent's switch is disabled, and it starts on whenever the parent SID is known,
        // because the constructor always keeps the parent.
        var toggle = new ToggleSwitch
        {
            IsOn = _kept.Contains(member.Sid),
            OnContent = "Admin",
            OffContent = "Standard",
            IsEnabled = !isParent,
            MinWidth = 96
        };
        toggle.Toggled += async (_, _) =>
        {
            // If the parent's switch fires anyway, it is forced back on and nothing is saved.
            if (isParent)
            {
                toggle.IsOn = true;
                return;
            }

            if (!toggle.IsOn)
            {
                // Turning someone down to a standard account is the consequential one: confirm it.
                if (_kept.Count <= 1)
                {
                    toggle.IsOn = true; // must keep at least one admin
                    return;
                }

                // The dialog defaults to "Keep as admin". Any answer other than the primary button
                // puts the switch back on and leaves `_kept` unchanged.
                if (!await ConfirmRemovalAsync(member.UserName))
                {
                    toggle.IsOn = true;
                    return;
                }

                // The SID is removed only after confirmation, so `PersistIntent` saves the final
                // choice.
                _kept.Remove(member.Sid);
            }
            else
            {
                _kept.Add(member.Sid);
            }

            // Saving after every accepted change keeps the host state in step with the switches.
            PersistIntent();
        };

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = member.UserName + (isParent ? "  (you)" : string.Empty), FontFamily = Ui.Ui.TextFont, FontSize = 15, Foreground = P.Ink });

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(text, 0);
        Grid.SetColumn(toggle, 1);
        row.Children.Add(text);
        row.Children.Add(toggle);

        return Ui.Ui.Card(row, P, 14);
    }

    private async Task<bool> ConfirmRemovalAsync(string userName)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Make this a standard account?",
            Content = $"{userName} won't be able to install software or change settings anymore.",
            PrimaryButtonText = "Make standard",
            CloseButtonText = "Keep as admin",
            DefaultButton = ContentDialogButton.Close
        };

        // Only the primary button ("Make standard") counts as confirmation.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private void PersistIntent()
    {
        Host.State.ParentWindowsUserName = _parentName;
        Host.State.ParentWindowsSid = _parentSid;
        Host.State.ApprovedAdminSids = _kept.ToList();
        // Removed holds the listed members that are not kept. For example, with members P, A and B
        // and kept {P, B}, Approved is [P, B] and Removed is [A].
        Host.State.RemovedAdminSids = _members.Select(member => member.Sid).Where(sid => !_kept.Contains(sid)).ToList();
        Host.SaveState();
    }

    /// <summary>
    /// This returns false whenever the parent SID is blank, so an empty SID never matches a member.
    /// </summary>
    private bool IsParent(LocalAccountInfo member) =>
        !string.IsNullOrWhiteSpace(_parentSid) && string.Equals(member.Sid, _parentSid, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "PC\alice" becomes "alice", and a name with no backslash is returned unchanged. A blank name
    /// falls back to `Environment.UserName`.
    /// </summary>
    private static string ShortName(string fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName))
            return Environment.UserName;
        var slash = fullName.LastIndexOf('\\');
        return slash < 0 ? fullName : fullName[(slash + 1)..];
    }
}
