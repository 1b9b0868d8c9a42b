using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Windows;
using WinRT.Interop;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SolleTor.Keeper.SimpleApp.Ui;

namespace SolleTor.Keeper.SimpleApp.Views.Steps;

using Ui = SolleTor.Keeper.SimpleApp.Ui.Ui;

public sealed class KidsStep : StepBase
{
    private const int MaxChildren = 4;

    // Step screens are laid out against a fixed 592pt centered column,
    // so the picker and the centered headings/buttons above it all share one left edge.
    private const double StepColumnWidth = 592;
    private const double ColumnGap = 10;
    private static readonly GridLength NameWidth = new GridLength(190);
    private static readonly GridLength PickerWidth = new GridLength(210);

    // With a SolleTor profile column the two pickers share what is left after the
    // name column, but NOT at 210 each — 190 + 210 + 210 + 2 gaps = 630 overflows
    // the 592pt column. 190 + 191 + 191 + 2 gaps = 592 fits exactly.
    private static readonly GridLength TriplePickerWidth = new GridLength(191);

    private StackPanel? _rowHost;
    private Button? _add;
    private TextBlock? _addNote;
    private readonly List<ChildRow> _rows = new();
    private List<LocalAccountInfo> _standardAccounts = new();
    private IReadOnlyList<KeeperRemoteChildSummary> _roster = Array.Empty<KeeperRemoteChildSummary>();

    public KidsStep(IWizardHost host) : base(host) { _ = LoadAsync(); }

    private async Task LoadAsync()
    {
        var column = Column();
        column.Children.Add(Ui.Title("Who are your kids?", P));
        column.Children.Add(Ui.Sub("Each child gets their own sign-in on this computer.", P));

        var loading = Ui.Caption("Looking at this computer's accounts...", P);
        loading.HorizontalAlignment = HorizontalAlignment.Center;
        loading.Margin = new Thickness(0, 24, 0, 0);
        column.Children.Add(loading);
        var accountsRead = false;

        try
        {
            // Looking at our OWN snapshot, not the parent's "your account" personal-
            // space roster — these rows are on THIS computer.
            if (App.Instance.Session.CurrentReport is null)
            {
                await App.Instance.Session.RefreshAsync();
            }

            // Only enabled, non-administrator, non-built-in accounts with a SID are offered; with
            // no report the list stays empty.
            _standardAccounts = (App.Instance.Session.CurrentReport?.Snapshot.Accounts.LocalUsers ?? new List<LocalUserAccount>())
                .Where(user => user.IsEnabled && !user.IsAdministrator && !user.IsBuiltIn && !string.IsNullOrWhiteSpace(user.Sid))
                .Select(user => new LocalAccountInfo(user.UserName, user.Sid))
                .ToList();
            accountsRead = true;

            if (App.Instance.RemoteClient.HasParentSession)
            {
                // Only a parent session lists the whole family; the bound-children branch runs
                // only without one.
                _roster = await App.Instance.RemoteClient.ListChildrenAsync();
                // A child-bound companion cannot read the family roster; show the child it is bound to instead.
            }
            else if (!string.IsNullOrWhiteSpace(CompanionConfiguration.GetRemoteDeviceId()))
            {
                _roster = await App.Instance.RemoteClient.ListBoundChildrenAsync();
            }
        }
        catch
        {
            // A failed accounts read leaves zero standard accounts; the "create" row is still offered below.
            if (accountsRead)
            {
                var warning = Ui.Caption("Couldn't load your family's SolleTor profiles, so existing profiles aren't listed. Check your connection and try again.", P);
                warning.HorizontalAlignment = HorizontalAlignment.Center;
                warning.Margin = new Thickness(0, 16, 0, 0);
                column.Children.Add(warning);
            }
        }

        // Removed in every case, including after a failure caught above, so the spinner text never
        // outlives the load.
        column.Children.Remove(loading);

        // Rows are built only after the roster is known, because ShowProfileColumn decides every
        // row's column layout.
        RenderRows(column);
    }

    /// <summary>
    /// The roster is read once before any row exists, so the header and all rows agree on two or
    /// three columns.
    /// </summary>
    private bool ShowProfileColumn => _roster.Count > 0;

    private void RenderRows(StackPanel column)
    {
        var panel = new StackPanel { Spacing = 8, Margin = new Thickness(0, 22, 0, 0) };
        panel.Children.Add(HeaderRow());
        _rowHost = new StackPanel { Spacing = 8 };
        panel.Children.Add(_rowHost);
        column.Children.Add(panel);

        // Pre-fill order: saved setup state wins outright. A saved state lists the
        // kids the parent already chose (including windowsSid); merging that against
        // a re-read roster would only shadow it. Only a first pass with no saved
        // state is worth an inference — and the roster can be partial, so that is a
        // preference, not an overwrite.
        var ordered = Host.State.Children;
        if (ordered.Count == 0)
        {
            // Keyed by SID, with the first account kept when two accounts share a SID, so
            // ToDictionary cannot throw on a duplicate key.
            var sidsByName = _standardAccounts
                .GroupBy(a => a.Sid, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().UserName, StringComparer.OrdinalIgnoreCase);
            // Inference runs only when no children were saved, and is capped at MaxChildren like
            // the saved list.
            ordered = KeeperSetupPrefill.FromRoster(_roster, sidsByName, MaxChildren);
        }

        if (ordered.Count > 0)
        {
            // Take guards a saved list longer than the cap; AddRow would also stop at MaxChildren.
            foreach (var intent in ordered.Take(MaxChildren))
            {
                AddRow(intent);
            }
        }
        else
        {
            // With nothing to pre-fill one blank row is shown; Commit drops it if its name stays
            // empty.
            AddRow(null);
        }

        _add = new Button
        {
            Content = "＋ Add another child",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 44,
            Margin = new Thickness(0, 12, 0, 0),
            CornerRadius = new CornerRadius(11),
            Background = Ui.Transparent,
            BorderBrush = P.Line, BorderThickness = new Thickness(1),
            Foreground = P.Accent, FontFamily = Ui.TextFont, FontWeight = FontWeights.SemiBold
        };
        _add.Click += (_, __) => AddRow(null);
        column.Children.Add(_add);

        _addNote = Ui.Caption("More kids? Add them any time from the SolleTor app on your phone.", P);
        _addNote.HorizontalAlignment = HorizontalAlignment.Center;
        _addNote.Margin = new Thickness(0, 8, 0, 0);
        _addNote.Visibility = Visibility.Collapsed;
        column.Children.Add(_addNote);

        var next = Ui.PrimaryButton("Next");
        next.Margin = new Thickness(0, 18, 0, 0);
        // Commit runs before Advance so the next step reads the children saved here.
        next.Click += (_, __) => { Commit(); Host.Advance(); };
        column.Children.Add(next);

        column.Children.Add(BackRow());
        // The rows above were added while _add was still null, so the button and note state is
        // only set correctly from here.
        UpdateAddState();
    }

    // One shared grid definition so the header and every child row land on the same columns.
    // ColumnDefinitions is repeated per row (not shared) — a WinUI element may only appear
    // in one collection, so a shared instance would throw the moment a child row is added.
    private Grid RowGrid()
    {
        var grid = new Grid { ColumnSpacing = ColumnGap };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = NameWidth });
        // Three columns use the narrower 191 width so name, two pickers and two gaps still fit the
        // 592pt column.
        if (ShowProfileColumn)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = TriplePickerWidth });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = TriplePickerWidth });
        }
        else
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = PickerWidth });
        }
        return grid;
    }

    private Grid HeaderRow()
    {
        var grid = RowGrid();

        var name = Ui.Label("Name", P);
        var account = Ui.Label("Windows sign-in", P);
        account.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(account, 1);

        grid.Children.Add(name);
        grid.Children.Add(account);

        if (ShowProfileColumn)
        {
            var profile = Ui.Label("SolleTor profile", P);
            profile.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(profile, 2);
            grid.Children.Add(profile);
        }
        return grid;
    }

    private void AddRow(KeeperSetupChildIntent? intent)
    {
        // The cap is enforced here as well as by disabling the button, so pre-fill cannot exceed
        // it either.
        if (_rows.Count >= MaxChildren) return;
        var row = new ChildRow(this, _standardAccounts, _roster, intent);
        _rows.Add(row);
        // RenderRows creates _rowHost before any row is added, so this is never reached while it
        // is null.
        _rowHost!.Children.Add(row.Root);
        UpdateAddState();
    }

    private void UpdateAddState()
    {
        // AddRow calls this during the initial pre-fill, before the button and note exist.
        if (_add is null || _addNote is null) return;
        var atCap = _rows.Count >= MaxChildren;
        _add.IsEnabled = !atCap;
        _addNote.Visibility = atCap ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Commit()
    {
        var kids = new List<KeeperSetupChildIntent>();
        var takenSids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Rows are read in screen order, so when two rows pick the same account the upper row
        // keeps it.
        foreach (var intent in _rows.Select(row => row.ToIntent()))
        {
            // A blank name is an empty row (the first row ships empty); it is never
            // an error and never reaches the setup plan.
            if (string.IsNullOrWhiteSpace(intent.Nickname)) continue;

            // A Windows sign-in picked by two rows would bind two kids to the
            // same SID. A repeat standard pick is dropped rather than
            // silently binding one account twice.
            if (!string.IsNullOrWhiteSpace(intent.WindowsSid) && !takenSids.Add(intent.WindowsSid))
            {
                // The later row is dropped entirely, nickname included, and is not turned into a
                // "create" request.
                continue;
            }

            kids.Add(intent);
        }

        // Replaces the saved list outright; rows left empty or dropped above are not kept.
        Host.State.Children = kids;
        Host.SaveState();
    }

    // One editable child row: nickname, Windows sign-in picker, and a SolleTor
    // profile picker only when this device has a family to read.
    private sealed class ChildRow
    {
        private readonly TextBox _nickname;
        private readonly ComboBox _account;
        private readonly ComboBox? _profile;
        private readonly List<LocalAccountInfo> _accounts;

        public ChildRow(KidsStep step, List<LocalAccountInfo> accounts, IReadOnlyList<KeeperRemoteChildSummary> roster, KeeperSetupChildIntent? intent)
        {
            _accounts = accounts;

            _nickname = Ui.Input("Child's name");
            _nickname.Text = intent?.Nickname ?? string.Empty;

            _account = Ui.Combo();
            foreach (var account in accounts)
            {
                _account.Items.Add(new ComboBoxItem { Content = account.UserName, Tag = account.Sid });
            }
            // The "create" item always comes last, so its index equals the number of standard
            // accounts.
            _account.Items.Add(new ComboBoxItem { Content = "Create an account for them", Tag = "__create__" });
            _account.SelectedIndex = ResolveAccountSelection(accounts, intent);

            var grid = step.RowGrid();
            grid.Children.Add(_nickname);
            Grid.SetColumn(_account, 1);
            grid.Children.Add(_account);

            if (step.ShowProfileColumn)
            {
                _profile = Ui.Combo();
                // The empty tag becomes an empty ChildId, meaning no existing profile is linked.
                _profile.Items.Add(new ComboBoxItem { Content = "New SolleTor profile", Tag = string.Empty });
                foreach (var child in roster)
                {
                    // ChildId is the key the final plan needs — DisplayName alone is
                    // not stable (two kids can share a nickname).
                    _profile.Items.Add(new ComboBoxItem { Content = child.DisplayName, Tag = child.Id });
                }
                _profile.SelectedIndex = ResolveProfileSelection(roster, intent);

                Grid.SetColumn(_profile, 2);
                grid.Children.Add(_profile);
            }

            Root = grid;
        }

        public UIElement Root { get; }

        public KeeperSetupChildIntent ToIntent()
        {
            var nickname = _nickname.Text.Trim();
            // A null tag is treated as "create", so an unselected picker still yields a valid
            // intent.
            var tag = (_account.SelectedItem as ComboBoxItem)?.Tag as string;
            var create = tag is null || tag == "__create__";
            // When "create" is chosen, or nothing is selected, the SID is empty, so Commit never
            // counts a create row against takenSids and any number of rows may each ask for a new
            // account.
            var accountSid = create ? string.Empty : tag!;

            // Display username mirrors the backend's initial proposal; backend
            // reconciliation is authoritative and may adjust it.
            var userName = create
                ? SanitizeUserName(nickname)
                : (_accounts.FirstOrDefault(a => string.Equals(a.Sid, accountSid, StringComparison.OrdinalIgnoreCase))?.UserName ?? string.Empty);

            // Without the profile column this stays empty, the same value as choosing a new
            // profile.
            var profile = (_profile?.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;

            return new KeeperSetupChildIntent
            {
                Nickname = nickname,
                WindowsUserName = userName,
                WindowsSid = accountSid,
                CreateNewWindowsAccount = create,
                ChildId = profile
            };
        }

        // A saved intent only re-selects a standard account whose SID is still
        // present; a removed/renamed account falls back to the default below
        // rather than leaving a dead selection. Without a usable saved pick the
        // first standard account is chosen, or "create" when there is none or
        // the saved intent asked for a new account.
        private static int ResolveAccountSelection(List<LocalAccountInfo> accounts, KeeperSetupChildIntent? intent)
        {
            if (intent != null && !intent.CreateNewWindowsAccount && !string.IsNullOrWhiteSpace(intent.WindowsSid))
            {
                // SIDs are matched ignoring case, the same comparer Commit uses to detect a
                // repeated pick.
                var index = accounts.FindIndex(a => string.Equals(a.Sid, intent.WindowsSid, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    return index;
                }
            }

            // With no standard accounts the only item is "create" at index 0, which equals
            // accounts.Count, so both branches land on a valid index.
            return accounts.Count > 0 && intent?.CreateNewWindowsAccount != true
                ? 0
                : accounts.Count; // the trailing "create" item
        }

        // Index 0 is always "New SolleTor profile" (empty tag = let server create).
        private static int ResolveProfileSelection(IReadOnlyList<KeeperRemoteChildSummary> roster, KeeperSetupChildIntent? intent)
        {
            if (intent == null || string.IsNullOrWhiteSpace(intent.ChildId)) return 0;

            for (var index = 0; index < roster.Count; index++)
            {
                if (string.Equals(roster[index].Id, intent.ChildId, StringComparison.OrdinalIgnoreCase))
                {
                    // Offset by one because the roster items follow the fixed "New SolleTor
                    // profile" item at index 0.
                    return index + 1;
                }
            }

            // A saved ChildId no longer in the roster falls back to a new profile rather than
            // leaving the picker blank.
            return 0;
        }

        private static string SanitizeUserName(string nickname)
        {
            // Keeps only letters and digits, so "Mia-Rose 2" proposes "MiaRose2"; a nickname with
            // none of them, such as "!!", falls back to "Child".
            var letters = new string(nickname.Where(char.IsLetterOrDigit).ToArray());
            return string.IsNullOrWhiteSpace(letters) ? "Child" : letters;
        }
    }
}
