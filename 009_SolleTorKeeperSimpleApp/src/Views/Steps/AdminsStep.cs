/*
 * Builds the wizard step where the signed-in Windows user chooses which members of the local
 * Administrators group stay admins. The constructor reads the current identity and loads the group
 * members. It makes sure the current user is in the list and at the top, works out the starting
 * set of kept admins through the handoff logic, saves that set, then renders. Each toggle changes
 * the shared _kept set and calls PersistIntent, which writes the parent's name and SID and the
 * approved and removed SIDs to Host.State, then saves. When a saved handoff is active for this
 * parent, the screen shows a welcome banner and leaves out the parent card and back row.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using SolleTor.Keeper.SimpleApp.Ui;
using SolleTor.Keeper.Windows;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;

namespace SolleTor.Keeper.SimpleApp.Views.Steps;

public sealed class AdminsStep : StepBase
{
    /// <summary>
    /// SID of the current Windows user, or empty when the identity has no user SID. When it is
    /// empty, IsParent never matches and no parent row is inserted.
    /// </summary>
    private readonly string _parentSid;
    private readonly string _parentName;
    private readonly KeeperParentHandoffState? _handoff;
    /// <summary>
    /// True only when the stored handoff is active for this parent's SID. It selects the short
    /// render path and the "(your kid)" labelling.
    /// </summary>
    private readonly bool _isHandoffResumed;
    /// <summary>
    /// Rows in display order. When the parent is known, the parent sits at index 0.
    /// </summary>
    private readonly List<LocalAccountInfo> _members;
    /// <summary>
    /// SIDs that stay administrators. The toggles change it, and PersistIntent reads it to split
    /// the members into approved and removed.
    /// </summary>
    private readonly HashSet<string> _kept;

    public AdminsStep(IWizardHost host) : base(host)
    {
        var identity = WindowsIdentity.GetCurrent();
        _parentSid = identity.User?.Value ?? string.Empty;
        _parentName = ShortName(identity.Name);
        _handoff = Host.State.ParentHandoff;
        _isHandoffResumed = KeeperParentHandoffLogic.IsHandoffActiveForParent(_handoff, _parentSid);

        // Members whose SID ends with "-500" are dropped, so they never get a row and never land
        // in RemovedAdminSids.
        _members = App.Instance.AccountService.GetAdministratorsMembers()
            .Where(member => !member.Sid.EndsWith("-500", System.StringComparison.Ordinal))
            .ToList();

        // If the current user is not among the group members, a row is added for them so they can
        // be shown and kept.
        if (!string.IsNullOrWhiteSpace(_parentSid) &&
            !_members.Any(member => string.Equals(member.Sid, _parentSid, System.StringComparison.OrdinalIgnoreCase)))
        {
            _members.Insert(0, new LocalAccountInfo(_parentName, _parentSid));
        }

        // Moves the parent to the front when found further down: [A, B, Parent] becomes [Parent,
        // A, B]. An index of 0 or -1 leaves the list unchanged.
        var parentIndex = _members.FindIndex(IsParent);
        if (parentIndex > 0)
        {
            var parent = _members[parentIndex];
            _members.RemoveAt(parentIndex);
            _members.Insert(0, parent);
        }

        _kept = KeeperParentHandoffLogic.ResolveInitialApprovedAdminSids(
            _members, _parentSid, Host.State.ApprovedAdminSids, _handoff);
        // Saving right away records the starting choice even if no toggle is ever touched.
        PersistIntent();

        Render();
    }

    private void Render()
    {
        var stack = Column();
        stack.Children.Add(Ui.Ui.Title("Your account & admins", P));
        stack.Children.Add(Ui.Ui.Sub("Everyone not on this list won't be able to install software or change settings on this computer.", P));

        // Resumed-handoff path shows a banner, the list and a compact footer, then returns early,
        // so neither the parent card nor the back row is added.
        if (_isHandoffResumed && _handoff != null)
        {
            var info = Ui.Ui.InfoBanner(
                $"You said {_handoff.KidUserName} is your kid's account, so {_handoff.KidUserName} is set to Standard below.",
                P,
                "Welcome back. ",
                "\uE73E");
            info.Margin = new Thickness(0, 20, 0, 0);
            stack.Children.Add(info);

            stack.Children.Add(BuildAdminList());

            var skipHint = Ui.Ui.Caption(
                "\"Whose account is this?\" is skipped: " + _parentName + " was saved",
                P);
            var handoffNext = Ui.Ui.CompactPrimaryButton("Next");
            handoffNext.Click += (_, _) => Host.Advance();
            stack.Children.Add(Ui.Ui.FooterBar(skipHint, handoffNext));
            return;
        }

        stack.Children.Add(BuildParentCard());
        stack.Children.Add(BuildAdminList());

        var next = Ui.Ui.PrimaryButton("Next");
        next.Click += (_, _) => Host.Advance();
        stack.Children.Add(next);
        stack.Children.Add(BuildBackRow());
    }

    private UIElement BuildBackRow()
    {
        var back = Ui.Ui.GhostButton("← Back", P);
        back.HorizontalAlignment = HorizontalAlignment.Left;
        back.Click += (_, _) =>
        {
            // Until the wizard has a completion time, Back opens the "Whose account" step instead
            // of calling Host.GoBack.
            if (!Host.State.CompletedAtUtc.HasValue)
            {
                Host.ShowWhoseAccount();
                return;
            }

            Host.GoBack();
        };

        var row = new Grid { Margin = new Thickness(0, 18, 0, 0) };
        row.Children.Add(back);
        return row;
    }

    private UIElement BuildParentCard()
    {
        var body = new StackPanel { Spacing = 4 };
        body.Children.Add(Ui.Ui.Label("This is you", P));
        body.Children.Add(new TextBlock
        {
            Text = _parentName,
            FontFamily = Ui.Ui.TextFont,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = P.Ink
        });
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
        {
            list.Children.Add(BuildAdminRow(member));
        }

        return list;
    }

    private UIElement BuildAdminRow(LocalAccountInfo member)
    {
        var isParent = IsParent(member);
        var isSavedKid = IsSavedHandoffKid(member);
        // The switch starts from membership in _kept. The parent's switch is disabled, so the
        // parent always stays shown as Admin.
        var toggle = new ToggleSwitch
        {
            IsOn = _kept.Contains(member.Sid),
            OnContent = "Admin",
            OffContent = "Standard",
            IsEnabled = !isParent,
            MinWidth = 96
        };

        // Any refused removal puts the switch back on: for the parent, when it would empty _kept,
        // or when the dialog is declined. Setting IsOn here raises Toggled again; that second pass
        // takes the else branch, where Add is a no-op for a SID already present.
        toggle.Toggled += async (_, _) =>
        {
            if (isParent)
            {
                toggle.IsOn = true;
                return;
            }

            if (!toggle.IsOn)
            {
                // The last kept SID cannot be switched off, so at least one approved admin always
                // remains.
                if (_kept.Count <= 1)
                {
                    toggle.IsOn = true;
                    return;
                }

                // The switch shows Standard while the dialog is open and is reset to on if the
                // user keeps the admin.
                if (!await ConfirmRemovalAsync(member.UserName))
                {
                    toggle.IsOn = true;
                    return;
                }

                _kept.Remove(member.Sid);
            }
            else
            {
                _kept.Add(member.Sid);
            }

            PersistIntent();
        };

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        // The parent gets "(you)" and a resumed handoff's kid gets "(your kid)". If a member
        // matches both, the parent label wins.
        var suffix = isParent ? "  (you)" : isSavedKid ? "  (your kid)" : string.Empty;
        info.Children.Add(new TextBlock
        {
            Text = member.UserName + suffix,
            FontFamily = Ui.Ui.TextFont,
            FontSize = 15,
            FontWeight = isParent || isSavedKid ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = P.Ink
        });
        if (isParent && _isHandoffResumed)
        {
            info.Children.Add(Ui.Ui.Caption("You'll stay in charge of this computer", P));
        }
        else if (isSavedKid)
        {
            info.Children.Add(Ui.Ui.Caption("Becomes a standard account when you turn on supervision", P));
        }

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(info, 0);
        Grid.SetColumn(toggle, 1);
        grid.Children.Add(info);
        grid.Children.Add(toggle);

        return Ui.Ui.Card(grid, P, 14);
    }

    /// <summary>
    /// Returns true only for the primary "Make standard" button. Close is the default button, and
    /// any other way of closing gives a non-Primary result, which returns false.
    /// </summary>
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

        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Each call rebuilds both lists from scratch. RemovedAdminSids holds the member SIDs not in
    /// _kept, in row order: members [P, A, B] with kept {P, B} gives removed [A].
    /// </summary>
    private void PersistIntent()
    {
        Host.State.ParentWindowsUserName = _parentName;
        Host.State.ParentWindowsSid = _parentSid;
        Host.State.ApprovedAdminSids = _kept.ToList();
        Host.State.RemovedAdminSids = _members
            .Select(member => member.Sid)
            .Where(sid => !_kept.Contains(sid))
            .ToList();
        Host.SaveState();
    }

    private bool IsParent(LocalAccountInfo member)
    {
        return !string.IsNullOrWhiteSpace(_parentSid) &&
               string.Equals(member.Sid, _parentSid, System.StringComparison.OrdinalIgnoreCase);
    }

    private bool IsSavedHandoffKid(LocalAccountInfo member)
    {
        return _isHandoffResumed &&
               _handoff != null &&
               string.Equals(member.Sid, _handoff.KidSid, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Strips a prefix up to the last backslash, so "PC\\Mom" becomes "Mom". A name with no
    /// backslash is returned whole, and a blank name falls back to Environment.UserName.
    /// </summary>
    private static string ShortName(string fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName))
        {
            return System.Environment.UserName;
        }

        var slash = fullName.LastIndexOf('\\');
        return slash < 0 ? fullName : fullName[(slash + 1)..];
    }
}
