/*
 * Runs the wizard step where a parent lists up to four children, each as one row with a nickname,
 * a Windows account picker and, when linked SolleTor profiles exist, a profile picker. The
 * constructor starts an asynchronous load that reads eligible local accounts and the remote roster
 * into shared fields, then draws the rows prefilled from saved or derived intents. Those fields
 * must be set before any row is built, since the grid layout and each row's pickers read them.
 * Pressing Next turns every row into an intent, drops nameless rows and repeated accounts, stores
 * the list in the wizard state and advances.
 */
using SolleTor.Keeper.SimpleApp.Ui;
using SolleTor.Keeper.Windows;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SolleTor.Keeper.SimpleApp.Views.Steps;

/// <summary>
/// "Who are your kids?" — one row per child: nickname, Windows account, SolleTor profile.
/// </summary>
public sealed class KidsStep : StepBase
{
    /// <summary>
    /// Enforced in three places: AddRow refuses extra rows, RenderRows takes at most this many
    /// prefilled intents, and UpdateAddState disables the add button once reached.
    /// </summary>
    private const int MaxChildren = 4;
    private const double StepColumnWidth = 592;
    private const double ColumnGap = 10;
    /// <summary>
    /// Two-column rows span 190 + 10 + 210 = 410; three-column rows span 190 + 191 + 191 + 2 × 10 =
    /// 592, matching StepColumnWidth.
    /// </summary>
    private static readonly GridLength NameWidth = new(190);
    private static readonly GridLength PickerWidth = new(210);
    private static readonly GridLength TriplePickerWidth = new(191);

    /// <summary>
    /// These three stay null until RenderRows creates them, which is why UpdateAddState and AddRow
    /// depend on RenderRows having run.
    /// </summary>
    private StackPanel? _rowHost;
    private Button? _add;
    private TextBlock? _addNote;
    /// <summary>
    /// Kept in display order; Commit walks it in that order, so earlier rows win duplicate-account
    /// conflicts.
    /// </summary>
    private readonly List<ChildRow> _rows = [];
    private List<LocalAccountInfo> _standardAccounts = [];
    /// <summary>
    /// An empty roster hides the profile column in both the header and every row.
    /// </summary>
    private IReadOnlyList<KeeperRemoteChildSummary> _roster = Array.Empty<KeeperRemoteChildSummary>();

    public KidsStep(IWizardHost host) : base(host)
    {
        // The returned task is discarded; the step shows only the title and loading caption until
        // LoadAsync reaches RenderRows.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        var column = Column();
        column.Children.Add(Ui.Ui.Title("Who are your kids?", P));
        column.Children.Add(Ui.Ui.Sub("Each child gets their own sign-in on this computer.", P));
        var loading = Ui.Ui.Caption("Looking at this computer's accounts...", P);
        loading.HorizontalAlignment = HorizontalAlignment.Center;
        loading.Margin = new Thickness(0, 24, 0, 0);
        column.Children.Add(loading);
        // Lets the catch tell a roster failure (accounts already read, so a warning is shown) from
        // a failure before accounts were read (no warning, empty pickers).
        var accountsRead = false;

        try
        {
            // Refreshes the session only when no report exists yet, reusing an earlier snapshot
            // otherwise.
            if (App.Instance.Session.CurrentReport is null)
            {
                await App.Instance.Session.RefreshAsync();
            }

            // A missing report yields an empty user list rather than an exception.
            var users = App.Instance.Session.CurrentReport?.Snapshot.Accounts.LocalUsers ?? [];
            _standardAccounts = KeeperParentHandoffLogic.BuildEligibleKidAccounts(users, Host.State);
            accountsRead = true;
            // With a parent session, the full child list is fetched and enriched with
            // web-monitoring levels; otherwise a configured remote device id fetches only bound
            // children; with neither, the roster stays empty.
            if (App.Instance.RemoteClient.HasParentSession)
            {
                var children = await App.Instance.RemoteClient.ListChildrenAsync();
                _roster = await App.Instance.RemoteClient.ReadWebMonitoringLevelsAsync(children!);
            }
            else if (!string.IsNullOrWhiteSpace(CompanionConfiguration.GetRemoteDeviceId()))
            {
                _roster = await App.Instance.RemoteClient.ListBoundChildrenAsync();
            }
        }
        catch
        {
            // Leave prefill empty; rows can still be filled in manually.
            if (accountsRead)
            {
                var warning = Ui.Ui.Caption("Couldn't load your family's SolleTor profiles, so existing profiles aren't listed. Check your connection and try again.", P);
                warning.HorizontalAlignment = HorizontalAlignment.Center;
                warning.Margin = new Thickness(0, 16, 0, 0);
                column.Children.Add(warning);
            }
        }

        // Removed on both success and failure, so rows always render afterwards.
        column.Children.Remove(loading);
        RenderRows(column);
    }

    /// <summary>True when there are SolleTor profiles to link a child to.</summary>
    private bool ShowProfileColumn => _roster.Count > 0;

    private void RenderRows(StackPanel column)
    {
        var kidsSection = new StackPanel { Spacing = 8, Margin = new Thickness(0, 22, 0, 0) };
        kidsSection.Children.Add(HeaderRow());
        _rowHost = new StackPanel { Spacing = 8 };
        kidsSection.Children.Add(_rowHost);
        column.Children.Add(kidsSection);

        // Merges previously saved children, the remote roster and eligible accounts into starting
        // rows.
        var intents = KeeperParentHandoffLogic.BuildInitialChildIntents(
            Host.State.Children, _roster, _standardAccounts, Host.State, MaxChildren);
        if (intents.Count > 0)
        {
            foreach (var intent in intents.Take(MaxChildren))
            {
                AddRow(intent);
            }
        }
        else
        {
            // With nothing to prefill, one blank row is shown so the parent has something to type
            // into.
            AddRow(null);
        }

        // The banner appears only when the earlier handoff still names an eligible kid account.
        if (KeeperParentHandoffLogic.IsHandoffKidEligible(Host.State, _standardAccounts))
        {
            var handoff = Host.State.ParentHandoff;
            if (handoff is not null)
            {
                var banner = Ui.Ui.InfoBanner(
                    "Picked for you from earlier. " + handoff.KidUserName +
                    " is still an administrator now, and becomes a standard account when you turn on supervision.",
                    P);
                banner.Margin = new Thickness(0, 12, 0, 0);
                column.Children.Add(banner);
            }
        }

        _add = new Button
        {
            Content = "＋ Add another child",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 44,
            Margin = new Thickness(0, 12, 0, 0),
            CornerRadius = new CornerRadius(11),
            Background = Ui.Ui.Transparent,
            BorderBrush = P.Line,
            BorderThickness = new Thickness(1),
            Foreground = P.Accent,
            FontFamily = Ui.Ui.TextFont,
            FontWeight = FontWeights.SemiBold,
        };
        // Each click adds a blank row; AddRow itself stops at MaxChildren.
        _add.Click += (_, _) => AddRow(null);
        column.Children.Add(_add);

        _addNote = Ui.Ui.Caption(
            "More kids? Add them any time from the SolleTor app on your phone.",
            P);
        _addNote.HorizontalAlignment = HorizontalAlignment.Center;
        _addNote.Margin = new Thickness(0, 8, 0, 0);
        // Hidden until the row count reaches MaxChildren, when UpdateAddState shows it.
        _addNote.Visibility = Visibility.Collapsed;
        column.Children.Add(_addNote);

        var next = Ui.Ui.PrimaryButton("Next");
        next.Margin = new Thickness(0, 18, 0, 0);
        // Commit runs first so the wizard state is saved before the next step reads it.
        next.Click += (_, _) =>
        {
            Commit();
            Host.Advance();
        };
        column.Children.Add(next);
        column.Children.Add(BackRow());
        // Needed here because the AddRow calls above ran before _add existed and returned from
        // UpdateAddState without touching the button.
        UpdateAddState();
    }

    /// <summary>Column widths: name+Windows, or +SolleTor profile when multi-child.</summary>
    private Grid RowGrid()
    {
        // The header and every row use this same layout so columns line up; ShowProfileColumn must
        // not change between calls, which holds because _roster is set before rendering.
        var grid = new Grid { ColumnSpacing = ColumnGap };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = NameWidth });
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
        var head = RowGrid();
        var nameLabel = Ui.Ui.Label("Name", P);
        var accountLabel = Ui.Ui.Label("Windows sign-in", P);
        accountLabel.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(accountLabel, 1);
        head.Children.Add(nameLabel);
        head.Children.Add(accountLabel);
        if (ShowProfileColumn)
        {
            var profileLabel = Ui.Ui.Label("SolleTor profile", P);
            profileLabel.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(profileLabel, 2);
            head.Children.Add(profileLabel);
        }

        return head;
    }

    private void AddRow(KeeperSetupChildIntent? intent)
    {
        // Extra requests are ignored silently rather than failing.
        if (_rows.Count >= MaxChildren)
        {
            return;
        }

        // Recomputed per row so every account picker marks the handoff account with the same
        // suffix.
        var handoffSid = KeeperParentHandoffLogic.IsHandoffKidEligible(Host.State, _standardAccounts)
            ? Host.State.ParentHandoff?.KidSid
            : null;
        var row = new ChildRow(this, _standardAccounts, _roster, intent, handoffSid);
        _rows.Add(row);
        _rowHost!.Children.Add(row.Root);
        UpdateAddState();
    }

    private void UpdateAddState()
    {
        if (_add is null || _addNote is null)
        {
            return;
        }

        var atMax = _rows.Count >= MaxChildren;
        _add.IsEnabled = !atMax;
        _addNote.Visibility = atMax ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Commit()
    {
        var intents = new List<KeeperSetupChildIntent>();
        // Case-insensitive, so two rows picking one SID differing only in case count as a
        // duplicate; the second is skipped. Rows creating new accounts carry an empty SID and are
        // never deduplicated.
        var usedAccountSids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var intent in _rows.Select(row => row.ToIntent()))
        {
            // A row with only whitespace for a name is dropped even if an account or profile was
            // chosen.
            if (string.IsNullOrWhiteSpace(intent.Nickname))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(intent.WindowsSid) && !usedAccountSids.Add(intent.WindowsSid))
            {
                continue;
            }

            intents.Add(intent);
        }

        // Replaces the whole children list, so removed or blank rows vanish from saved state.
        Host.State.Children = intents;
        Host.SaveState();
    }

    /// <summary>
    /// Builds one child's editable controls and converts their current selections back into an
    /// intent.
    /// </summary>
    private sealed class ChildRow
    {
        private readonly TextBox _nickname;
        private readonly ComboBox _account;
        private readonly ComboBox? _profile;
        private readonly List<LocalAccountInfo> _accounts;
        private readonly IReadOnlyList<KeeperRemoteChildSummary> _roster;
        private readonly KeeperSetupChildIntent? _intent;

        public ChildRow(KidsStep step, List<LocalAccountInfo> accounts, IReadOnlyList<KeeperRemoteChildSummary> roster,
            KeeperSetupChildIntent? intent, string? handoffKidSid = null)
        {
            _accounts = accounts;
            _roster = roster;
            _intent = intent;
            _nickname = Ui.Ui.Input("Child's name");
            _nickname.Text = intent?.Nickname ?? string.Empty;
            _account = Ui.Ui.Combo();
            foreach (var account in accounts)
            {
                var label = !string.IsNullOrWhiteSpace(handoffKidSid) &&
                            string.Equals(account.Sid, handoffKidSid, StringComparison.OrdinalIgnoreCase)
                    ? account.UserName + " (your kid's account)"
                    : account.UserName;
                // The SID in Tag is what ToIntent reads back; the label is display only.
                _account.Items.Add(new ComboBoxItem { Content = label, Tag = account.Sid });
            }

            // Always the last item, at index accounts.Count, which ResolveAccountSelection relies
            // on.
            _account.Items.Add(new ComboBoxItem { Content = "Create an account for them", Tag = "__create__" });
            _account.SelectedIndex = ResolveAccountSelection(accounts, intent);

            var grid = step.RowGrid();
            grid.Children.Add(_nickname);
            Grid.SetColumn(_account, 1);
            grid.Children.Add(_account);
            if (step.ShowProfileColumn)
            {
                _profile = Ui.Ui.Combo();
                // An empty Tag means a new profile; ToIntent passes it through as an empty
                // ChildId.
                _profile.Items.Add(new ComboBoxItem { Content = "New SolleTor profile", Tag = string.Empty });
                foreach (var child in roster)
                {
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
            // No selection leaves the tag null, which is handled like choosing the create item.
            var accountTag = (_account.SelectedItem as ComboBoxItem)?.Tag as string;
            var createNew = accountTag is null || accountTag == "__create__";
            var accountSid = createNew ? string.Empty : accountTag!;
            // A new account takes its user name from the sanitized nickname; an existing one looks
            // up its name by SID, falling back to empty if not found.
            var resolvedUserName = createNew
                ? SanitizeUserName(nickname)
                : _accounts.FirstOrDefault(a => string.Equals(a.Sid, accountSid, StringComparison.OrdinalIgnoreCase))?.UserName ?? string.Empty;

            // Without a profile column this is always empty, meaning a new profile.
            var childId = (_profile?.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;
            // Keeps the saved level when the profile choice is unchanged, else takes the chosen
            // roster entry's level, else "sites". Example: an intent linked to profile A, switched
            // to profile B, gets B's level.
            var webMonitoring = _intent is not null && string.Equals(_intent.ChildId, childId, StringComparison.OrdinalIgnoreCase)
                ? _intent.WebMonitoring
                : _roster.FirstOrDefault(child =>
                    string.Equals(child.Id, childId, StringComparison.OrdinalIgnoreCase))?.WebMonitoring ?? "sites";
            return new KeeperSetupChildIntent
            {
                Nickname = nickname,
                WindowsUserName = resolvedUserName,
                WindowsSid = accountSid,
                CreateNewWindowsAccount = createNew,
                ChildId = childId,
                WebMonitoring = webMonitoring,
            };
        }

        /// <summary>
        /// Returns the saved account's index if still listed; otherwise the first account, unless
        /// the intent asked to create one or there are no accounts, in which case the create item.
        /// Example: three accounts and a create intent give index 3.
        /// </summary>
        private static int ResolveAccountSelection(List<LocalAccountInfo> accounts, KeeperSetupChildIntent? intent)
        {
            if (intent is not null && !intent.CreateNewWindowsAccount && !string.IsNullOrWhiteSpace(intent.WindowsSid))
            {
                var index = accounts.FindIndex(a => string.Equals(a.Sid, intent.WindowsSid, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    return index;
                }
            }

            return accounts.Count > 0 && intent is not { CreateNewWindowsAccount: true } ? 0 : accounts.Count;
        }

        private static int ResolveProfileSelection(IReadOnlyList<KeeperRemoteChildSummary> roster, KeeperSetupChildIntent? intent)
        {
            // Index 0 is the "New SolleTor profile" item, used when there is no saved link or the
            // linked profile is gone.
            if (intent is null || string.IsNullOrWhiteSpace(intent.ChildId))
            {
                return 0;
            }

            for (var i = 0; i < roster.Count; i++)
            {
                if (string.Equals(roster[i].Id, intent.ChildId, StringComparison.OrdinalIgnoreCase))
                {
                    // Index 0 is the "New SolleTor profile" item, so roster entries are shifted by
                    // one.
                    return i + 1;
                }
            }

            return 0;
        }

        private static string SanitizeUserName(string nickname)
        {
            // Keeps letters and digits only, so "Mary-Ann 2" becomes "MaryAnn2"; a name with none
            // of them falls back to "Child".
            var sanitized = new string(nickname.Where(char.IsLetterOrDigit).ToArray());
            return string.IsNullOrWhiteSpace(sanitized) ? "Child" : sanitized;
        }
    }
}
