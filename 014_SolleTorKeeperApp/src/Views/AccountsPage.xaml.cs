/*
 * Drives a WinUI page that lists the enabled local Windows accounts from the session's current
 * report. It lets a parent give each account a role, links watched-child accounts to remote child
 * profiles by nickname, and manages the built-in Administrator account. Render rebuilds everything
 * from App.Instance.Session, and it runs again on session state changes (moved onto the UI thread)
 * and after the child roster loads. Rows are rebound only when a signature of the row view models
 * changes. The _isRendering flag makes the role and nickname handlers ignore events raised while
 * rows are swapped. Role, nickname, repair and password changes are handed to the session, while
 * child profile lookup goes through the remote client.
 */
using SolleTor.Keeper.App.Models;
using SolleTor.Keeper.App.Services;
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Windows;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Input;

namespace SolleTor.Keeper.App.Views;

public sealed partial class AccountsPage : Page
{
    /// <summary>
    /// Tag strings on the role radio buttons. OnAccountRoleClick reads a button's Tag as a string
    /// and ParseAccountRole maps it back to a KeeperAccountRole, so these values must match the Tag
    /// values the buttons carry.
    /// </summary>
    private const string IgnoredRoleTag = "ignored";
    private const string ProtectedParentRoleTag = "protected-parent";
    private const string WatchedChildRoleTag = "watched-child";
    private readonly KeeperRemoteClient _remoteClient = App.Instance.RemoteClient;
    /// <summary>
    /// True only while Render replaces ItemsSource. The role and nickname handlers check it so that
    /// events raised during that swap are not saved as user edits.
    /// </summary>
    private bool _isRendering;
    /// <summary>
    /// Signature of the rows last bound. It is reset to empty when there is no report, so a later
    /// report with any rows is bound again.
    /// </summary>
    private string _lastUsersSignature = string.Empty;
    // Cached roster of existing child profiles, used to populate each child's nickname
    // combobox.
    private List<KeeperRemoteChildSummary> _childRoster = new();
    /// <summary>
    /// The single shared roster load task. It is created on the first call that has a parent
    /// session, and later calls get the same task instead of sending another request.
    /// </summary>
    private Task? _childRosterLoad;
    // Lets only one nickname commit run at a time, so a second commit sees the first one's saved link.
    private readonly SemaphoreSlim _childCommitGate = new(1, 1);

    public AccountsPage()
    {
        InitializeComponent();
        // The session event is hooked in Loaded and unhooked in Unloaded, so it is only attached
        // while the page is in the visual tree.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Starts the roster load without awaiting it, because the load calls Render itself when it
    /// finishes. Meanwhile this call renders at once from the roster that is already cached.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        App.Instance.Session.StateChanged += OnSessionStateChanged;
        _ = EnsureChildRosterLoadedAsync();
        Render();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Unhooking stops the session from keeping this page alive and from rendering it after the
        // page has left the tree.
        App.Instance.Session.StateChanged -= OnSessionStateChanged;
    }

    private void OnSessionStateChanged(object? sender, EventArgs e)
    {
        // StateChanged may be raised off the UI thread, and controls can only be touched on it, so
        // in that case Render is queued to the page's dispatcher.
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(Render);
            return;
        }

        Render();
    }

    private void Render()
    {
        // This is null when no report exists yet. The page then shows placeholders, and the
        // built-in Administrator panel asks for a refresh or for elevation.
        var accounts = App.Instance.Session.CurrentReport?.Snapshot.Accounts;

        if (accounts is null)
        {
            AdministratorMembersText.Text = "No account review yet.";
            AdministratorRiskText.Text = string.Empty;
            RenderNoBuiltInAdministratorReview();
            _lastUsersSignature = string.Empty;
            UsersList.ItemsSource = null;
            NoUsersText.Visibility = Visibility.Visible;
            UsersList.Visibility = Visibility.Collapsed;
            return;
        }

        var session = App.Instance.Session;
        // Trimmed so that IsExpectedChild compares clean names. When it is blank, no row is
        // treated as the expected child.
        var expectedChildUserName = session.ExpectedChildUserName.Trim();
        AdministratorMembersText.Text = accounts.AdministratorMembers.Count == 0
            ? "No administrator members found."
            : string.Join(", ", accounts.AdministratorMembers);
        AdministratorRiskText.Text = BuildAdministratorRiskText(accounts);
        UpdateBuiltInAdministratorUI(accounts);
        // Indexes pending "remove from Administrators" repairs by target, ignoring case. When
        // several repairs share a target, the first one wins. Rows look up this map by UserName.
        var repairMap = session.LocalRepairActions
            .Where(repair => string.Equals(repair.ActionKey, "remove-account-from-administrators", StringComparison.OrdinalIgnoreCase))
            .GroupBy(repair => repair.Target, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        var nicknames = session.WatchedAccountNicknames;
        var childIdLinks = session.WatchedAccountChildIds;
        var hasParentSession = _remoteClient.HasParentSession;

        // Blank display names are dropped, and this one list instance is shared by every row.
        var childOptions = _childRoster
            .Select(child => child.DisplayName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToList();

        // Only enabled users become rows. Administrators come first, then non-built-in before
        // built-in accounts (false sorts before true), then names in order ignoring case.
        var users = accounts.LocalUsers
            .Where(user => user.IsEnabled)
            .OrderByDescending(user => user.IsAdministrator)
            .ThenBy(user => user.IsBuiltIn)
            .ThenBy(user => user.UserName, StringComparer.OrdinalIgnoreCase)
            .Select(user =>
            {
                var role = session.GetAccountRole(user.UserName, user.Sid);
                var isWatched = role == KeeperAccountRole.WatchedChild;
                // A missing SID becomes the literal "Unavailable". That value hides the child
                // picker, disables it, and blocks nickname commits for the row.
                var sid = string.IsNullOrWhiteSpace(user.Sid) ? "Unavailable" : user.Sid;
                // Falls back to the Windows user name when no nickname is saved or the saved one
                // is blank. For example, user "sam" with no entry shows "sam".
                var nickname = nicknames.TryGetValue(sid, out var savedNickname) && !string.IsNullOrWhiteSpace(savedNickname)
                    ? savedNickname
                    : user.UserName;
                var childId = childIdLinks.TryGetValue(sid, out var savedChildId) ? savedChildId : string.Empty;
                var hasRealSid = !string.Equals(sid, "Unavailable", StringComparison.OrdinalIgnoreCase);
                // repairAction stays null when no pending repair targets this user.
                repairMap.TryGetValue(user.UserName, out var repairAction);
                return new KeeperAccountViewModel
                {
                    UserName = user.UserName,
                    DisplayName = string.IsNullOrWhiteSpace(user.DisplayName) ? "No display name" : user.DisplayName,
                    Sid = sid,
                    IsEnabled = user.IsEnabled,
                    IsAdministrator = user.IsAdministrator,
                    IsBuiltIn = user.IsBuiltIn,
                    IsWatched = isWatched,
                    IsProtectedParent = role == KeeperAccountRole.ProtectedParent,
                    IsIgnored = role == KeeperAccountRole.Ignored,
                    Nickname = nickname,
                    ChildId = childId,
                    ChildOptions = childOptions,
                    IsChildPickerEnabled = hasParentSession && hasRealSid,
                    ChildLinkStatus = BuildChildLinkStatus(childId, nickname),
                    ChildPickerVisibility = isWatched && hasRealSid ? Visibility.Visible : Visibility.Collapsed,
                    ChildPickerHintVisibility = isWatched && hasRealSid && !hasParentSession ? Visibility.Visible : Visibility.Collapsed,
                    RiskLabel = BuildRiskLabel(user, expectedChildUserName),
                    RiskText = BuildRiskText(user, expectedChildUserName),
                    AccentBrush = KeeperVisuals.GetAccountBrush(user.IsAdministrator, user.IsBuiltIn),
                    RepairAction = repairAction
                };
            })
            .ToList();

        // Skip rebuilding rows when nothing observable changed; preserves combobox focus.
        var signature = string.Join("\n", users.Select(user => string.Join("|",
            user.UserName,
            user.Sid,
            user.DisplayName,
            user.IsEnabled,
            user.IsAdministrator,
            user.IsBuiltIn,
            user.IsWatched,
            user.IsProtectedParent,
            user.IsIgnored,
            user.Nickname,
            user.ChildId,
            user.IsChildPickerEnabled,
            user.ChildOptions.Count,
            user.RiskLabel,
            user.RiskText,
            user.CanRepair)));

        // Fields left out of the signature, such as the child option names, the link status text
        // and the accent brush, do not cause a rebind by themselves. The repair enters the
        // signature only through CanRepair.
        if (signature == _lastUsersSignature)
        {
            return;
        }

        try
        {
            // The flag is set before ItemsSource changes and cleared in finally, so a binding
            // exception cannot leave the handlers muted for good.
            _isRendering = true;
            _lastUsersSignature = signature;
            UsersList.ItemsSource = users;
            NoUsersText.Visibility = users.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UsersList.Visibility = users.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        finally
        {
            _isRendering = false;
        }
    }

    /// <summary>
    /// Runs when there is no report. An elevated process is only asked to refresh; otherwise the
    /// user is told to restart with elevation and the restart button appears. Both account action
    /// buttons are disabled because there is no account to act on.
    /// </summary>
    private void RenderNoBuiltInAdministratorReview()
    {
        var isElevated = IsCurrentProcessElevated();
        BuiltInAdminAccountText.Text = isElevated
            ? "No account review has been completed yet."
            : "Restart as Administrator to review this account.";
        BuiltInAdminStateInfoBar.Severity = isElevated ? InfoBarSeverity.Informational : InfoBarSeverity.Warning;
        BuiltInAdminStateInfoBar.Title = isElevated ? "Review needed" : "Administrator access needed";
        BuiltInAdminStateInfoBar.Message = isElevated
            ? "Refresh the system review to check the built-in Administrator account."
            : "SolleTor Keeper needs administrator access before it can check local Windows accounts.";
        BuiltInAdminStateInfoBar.IsOpen = true;
        BuiltInAdminPasswordInfoBar.IsOpen = false;
        DisableBuiltInAdminButton.IsEnabled = false;
        SetBuiltInAdminPasswordButton.IsEnabled = false;
        RestartAsAdminButton.Visibility = isElevated ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Hides the restart button because a report exists, then picks the info bar state in priority
    /// order. An inactive account shows success; otherwise being signed in as that account comes
    /// first, then the case where the current user is an admin, then the case where a parent admin
    /// is needed. Disable is enabled only when the account is active, the current user is an admin,
    /// and the account is not the current user.
    /// </summary>
    private void UpdateBuiltInAdministratorUI(AccountSnapshot accounts)
    {
        RestartAsAdminButton.Visibility = Visibility.Collapsed;
        var builtInAdministrator = accounts.LocalUsers.FirstOrDefault(IsBuiltInAdministratorAccount);
        if (builtInAdministrator is null)
        {
            BuiltInAdminAccountText.Text = "The built-in Administrator account was not found in this account review.";
            BuiltInAdminStateInfoBar.Severity = InfoBarSeverity.Informational;
            BuiltInAdminStateInfoBar.Title = "Account not found";
            BuiltInAdminStateInfoBar.Message = "No built-in Administrator account was returned by Windows.";
            BuiltInAdminStateInfoBar.IsOpen = true;
            BuiltInAdminPasswordInfoBar.IsOpen = false;
            DisableBuiltInAdminButton.IsEnabled = false;
            SetBuiltInAdminPasswordButton.IsEnabled = false;
            return;
        }

        var currentUserName = GetCurrentUserShortName();
        var currentUserIsAdmin = IsCurrentUserAdministrator(accounts, currentUserName);
        var isCurrentUser = MatchesUserName(builtInAdministrator.UserName, currentUserName);
        BuiltInAdminAccountText.Text = $"{builtInAdministrator.UserName} | {FormatAccountStatus(builtInAdministrator.IsEnabled)} | Administrator: {FormatBoolean(builtInAdministrator.IsAdministrator)}";
        DisableBuiltInAdminButton.IsEnabled = builtInAdministrator.IsEnabled && currentUserIsAdmin && !isCurrentUser;
        // Setting a password is offered whenever the account was found, whether it is active or
        // not.
        SetBuiltInAdminPasswordButton.IsEnabled = true;

        if (!builtInAdministrator.IsEnabled)
        {
            BuiltInAdminStateInfoBar.Severity = InfoBarSeverity.Success;
            BuiltInAdminStateInfoBar.Title = "Built-in Administrator is inactive";
            BuiltInAdminStateInfoBar.Message = "This is the recommended everyday setup. Keep using a named parent administrator account for setup and repairs.";
        }
        else if (isCurrentUser)
        {
            BuiltInAdminStateInfoBar.Severity = InfoBarSeverity.Warning;
            BuiltInAdminStateInfoBar.Title = "You are using the built-in Administrator account";
            BuiltInAdminStateInfoBar.Message = "Create or use a separate parent administrator account before making the built-in Administrator inactive.";
        }
        else if (currentUserIsAdmin)
        {
            BuiltInAdminStateInfoBar.Severity = InfoBarSeverity.Warning;
            BuiltInAdminStateInfoBar.Title = "Built-in Administrator is active";
            BuiltInAdminStateInfoBar.Message = "Your current account has administrator access, so you can make the built-in Administrator inactive.";
        }
        else
        {
            BuiltInAdminStateInfoBar.Severity = InfoBarSeverity.Warning;
            BuiltInAdminStateInfoBar.Title = "Parent administrator needed";
            BuiltInAdminStateInfoBar.Message = "Use a named parent administrator account before making the built-in Administrator inactive.";
        }

        BuiltInAdminStateInfoBar.IsOpen = true;
        UpdateBuiltInAdministratorPasswordUI(builtInAdministrator);
    }

    /// <summary>
    /// The checks run in this order because HasBlankPassword and PasswordRequired are compared as
    /// nullable values. A confirmed blank password wins first, then a reported-off password
    /// requirement, then a confirmed non-blank password. When HasBlankPassword is null and the
    /// requirement is not reported off, the final informational state applies.
    /// </summary>
    private void UpdateBuiltInAdministratorPasswordUI(LocalUserAccount account)
    {
        BuiltInAdminPasswordInfoBar.IsOpen = true;
        if (account.HasBlankPassword == true)
        {
            BuiltInAdminPasswordInfoBar.Severity = InfoBarSeverity.Warning;
            BuiltInAdminPasswordInfoBar.Title = "Strong password needed";
            BuiltInAdminPasswordInfoBar.Message = "Windows accepted a blank password for this account. Set a strong password, even if the account remains inactive.";
            return;
        }

        if (account.PasswordRequired == false)
        {
            BuiltInAdminPasswordInfoBar.Severity = InfoBarSeverity.Warning;
            BuiltInAdminPasswordInfoBar.Title = "Password requirement is off";
            BuiltInAdminPasswordInfoBar.Message = "Windows reports that a password is not required for this account. Set a strong password for backup readiness.";
            return;
        }

        if (account.HasBlankPassword == false)
        {
            BuiltInAdminPasswordInfoBar.Severity = InfoBarSeverity.Success;
            BuiltInAdminPasswordInfoBar.Title = "Password check passed";
            BuiltInAdminPasswordInfoBar.Message = account.PasswordLastSetUtc is null
                ? "A blank password was not accepted. Update it if you are not sure it is strong."
                : $"A blank password was not accepted. Last password set: {account.PasswordLastSetUtc.Value.LocalDateTime:g}.";
            return;
        }

        BuiltInAdminPasswordInfoBar.Severity = InfoBarSeverity.Informational;
        BuiltInAdminPasswordInfoBar.Title = "Password could not be confirmed";
        BuiltInAdminPasswordInfoBar.Message = account.PasswordLastSetUtc is null
            ? "Windows did not provide enough information to confirm the password. Set a strong password for this account."
            : $"Windows reports a password was last set {account.PasswordLastSetUtc.Value.LocalDateTime:g}. Set a strong password if you are not sure what it is.";
    }

    private void OnAccountRoleClick(object sender, RoutedEventArgs e)
    {
        // Events raised while Render swaps rows are not role choices, so they are dropped.
        if (_isRendering)
        {
            return;
        }

        // Acts only for a radio button bound to a row view model and carrying a string Tag. The
        // role is saved by both user name and SID.
        if (sender is RadioButton button &&
            button.DataContext is KeeperAccountViewModel user &&
            button.Tag is string roleTag)
        {
            App.Instance.Session.SetAccountRole(user.UserName, user.Sid, ParseAccountRole(roleTag));
        }
    }

    /// <summary>
    /// Any unknown tag falls back to Ignored, the same result as the ignored tag.
    /// </summary>
    private static KeeperAccountRole ParseAccountRole(string roleTag)
    {
        return roleTag switch
        {
            WatchedChildRoleTag => KeeperAccountRole.WatchedChild,
            ProtectedParentRoleTag => KeeperAccountRole.ProtectedParent,
            IgnoredRoleTag => KeeperAccountRole.Ignored,
            _ => KeeperAccountRole.Ignored
        };
    }

    // Loads existing child profiles so the nickname field can be a dropdown. A no-op
    // when parent access has not been set up.
    private Task EnsureChildRosterLoadedAsync()
    {
        if (!_remoteClient.HasParentSession)
        {
            return Task.CompletedTask;
        }

        // The ??= keeps the first task, so the roster is requested at most once per page instance.
        // A caller that arrives while the request is running awaits that same request.
        return _childRosterLoad ??= LoadChildRosterAsync();
    }

    private async Task LoadChildRosterAsync()
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which Render needs in order to touch
            // controls.
            var children = await _remoteClient.ListChildrenAsync().ConfigureAwait(true);
            _childRoster = children.ToList();
            // Renders again so rows get the loaded child options. Rows are rebound only if the
            // option count or another field in the signature changed.
            Render();
        }
        catch (Exception)
        {
            // Roster is advisory; the combobox stays usable as a free-text field.
        }
    }

    /// <summary>
    /// Prefers the roster's display name for the linked id, matched ignoring case. It falls back to
    /// the nickname when the id is not in the roster or the roster name is blank.
    /// </summary>
    private string BuildChildLinkStatus(string childId, string nickname)
    {
        if (string.IsNullOrEmpty(childId))
        {
            return "Not linked to a child profile yet. The nickname is matched at enrollment.";
        }

        var linkedName = _childRoster.FirstOrDefault(child => string.Equals(child.Id, childId, StringComparison.OrdinalIgnoreCase))?.DisplayName;
        var displayName = string.IsNullOrWhiteSpace(linkedName) ? nickname : linkedName;
        return $"Linked to child profile \"{displayName}\".";
    }

    private async void OnChildNicknameTextSubmitted(ComboBox sender, ComboBoxTextSubmittedEventArgs args)
    {
        // Both submitting text and losing focus commit, so one edit can reach
        // CommitChildNicknameAsync twice. With a parent session, the second call returns early
        // because the nickname is unchanged and already linked.
        await CommitChildNicknameAsync(sender, args.Text).ConfigureAwait(true);
    }

    private async void OnChildNicknameLostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is ComboBox comboBox)
        {
            await CommitChildNicknameAsync(comboBox, comboBox.Text).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Ignores calls during Render, rows that are not watched children, blank text, and rows
    /// without a real SID. The text is trimmed first, so "  Sam " is saved as "Sam".
    /// </summary>
    private async Task CommitChildNicknameAsync(ComboBox comboBox, string? text)
    {
        if (_isRendering || comboBox.DataContext is not KeeperAccountViewModel user || !user.IsWatched)
        {
            return;
        }

        var nickname = (text ?? string.Empty).Trim();
        if (nickname.Length == 0 || string.IsNullOrWhiteSpace(user.Sid) || string.Equals(user.Sid, "Unavailable", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var session = App.Instance.Session;
        // The wait comes before the saved state is read, so the values read include any commit
        // that just finished.
        await _childCommitGate.WaitAsync().ConfigureAwait(true);
        try
        {
            var currentNickname = session.WatchedAccountNicknames.TryGetValue(user.Sid, out var savedNickname)
                ? savedNickname
                : string.Empty;
            var currentChildId = session.WatchedAccountChildIds.TryGetValue(user.Sid, out var savedChildId) ? savedChildId : string.Empty;
            // Nothing to do when the saved nickname matches exactly (case-sensitive) and a child
            // id is already linked.
            if (string.Equals(currentNickname, nickname, StringComparison.Ordinal) && !string.IsNullOrEmpty(currentChildId))
            {
                return;
            }

            if (!_remoteClient.HasParentSession)
            {
                // Without parent access no profile can be resolved. A nickname that differs
                // ignoring case passes an empty child id, and a case-only change passes null. For
                // example, "Sam" to "sam" passes null, while "Sam" to "Alex" passes empty.
                var changed = !string.Equals(currentNickname, nickname, StringComparison.OrdinalIgnoreCase);
                session.SetWatchedAccountAssociation(user.Sid, nickname, changed ? string.Empty : null);
                return;
            }

            // Awaited so that the resolver receives the loaded roster rather than the initial
            // empty list. _childRoster is read only after this await.
            await EnsureChildRosterLoadedAsync().ConfigureAwait(true);
            var childId = await KeeperChildLinkResolver.ResolveOrCreateChildIdAsync(_remoteClient, _childRoster, nickname).ConfigureAwait(true);
            session.SetWatchedAccountAssociation(user.Sid, nickname, childId);
        }
        finally
        {
            // Released in finally so that a failed resolve or save does not block later commits.
            _childCommitGate.Release();
        }
    }

    /// <summary>
    /// The row's repair comes through the button's CommandParameter, and nothing runs unless the
    /// user confirms the dialog.
    /// </summary>
    private async void OnRemoveAdminClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.CommandParameter is not RepairActionDefinition action)
        {
            return;
        }

        var confirmed = await KeeperDialogService.ConfirmRepairAsync(
            XamlRoot,
            action,
            $"Remove '{action.Target}' from the local Administrators group?");
        if (!confirmed)
        {
            return;
        }

        await App.Instance.Session.ExecuteRepairAsync(action);
    }

    private async void OnAddChildAccountHelpClick(object sender, RoutedEventArgs e)
    {
        await KeeperDialogService.OfferAddChildAccountHelpAsync(XamlRoot);
    }

    /// <summary>
    /// Checks the same conditions that set the button's state again, this time against the report
    /// current at click time. The admin check comes before the same-account check, so its message
    /// is shown first when both apply.
    /// </summary>
    private async void OnDisableBuiltInAdminClick(object sender, RoutedEventArgs e)
    {
        var report = App.Instance.Session.CurrentReport;
        if (report is null)
        {
            return;
        }

        var accounts = report.Snapshot.Accounts;
        var builtInAdministrator = accounts.LocalUsers.FirstOrDefault(IsBuiltInAdministratorAccount);
        if (builtInAdministrator is null)
        {
            return;
        }

        var currentUserName = GetCurrentUserShortName();
        if (!IsCurrentUserAdministrator(accounts, currentUserName))
        {
            await ShowAccountsMessageAsync(
                "Parent administrator needed",
                "Use a named parent administrator account before making the built-in Administrator inactive.");
            return;
        }

        if (MatchesUserName(builtInAdministrator.UserName, currentUserName))
        {
            await ShowAccountsMessageAsync(
                "Use another parent account first",
                "You are signed in as the built-in Administrator. Create or use another parent administrator account before making this account inactive.");
            return;
        }

        // Target is the account's user name from the report. A built-in Administrator found by its
        // SID under another name is therefore still the account that is targeted.
        var action = new RepairActionDefinition
        {
            ActionKey = "disable-local-account",
            Target = builtInAdministrator.UserName,
            Title = "Make built-in Administrator inactive",
            CanExecuteLocally = true
        };

        var confirmed = await KeeperDialogService.ConfirmRepairAsync(
            XamlRoot,
            action,
            $"Make '{action.Target}' inactive? Your current account must keep administrator access for future setup and repairs.");
        if (!confirmed)
        {
            return;
        }

        await App.Instance.Session.ExecuteRepairAsync(action);
    }

    private async void OnSetBuiltInAdminPasswordClick(object sender, RoutedEventArgs e)
    {
        // Looks up the account again from the current report, so the dialog names the account as
        // it is at click time.
        var builtInAdministrator = App.Instance.Session.CurrentReport?.Snapshot.Accounts.LocalUsers
            .FirstOrDefault(IsBuiltInAdministratorAccount);
        if (builtInAdministrator is null)
        {
            return;
        }

        var password = await KeeperDialogService.PromptForLocalAccountPasswordAsync(
            XamlRoot,
            builtInAdministrator.UserName);
        // A null or empty result from the prompt is treated as a cancel, so a blank password is
        // never sent from here.
        if (string.IsNullOrEmpty(password))
        {
            return;
        }

        var result = await App.Instance.Session.SetLocalAccountPasswordAsync(builtInAdministrator.UserName, password);
        // A null result from the session shows no result dialog.
        if (result is not null)
        {
            await KeeperDialogService.ShowRepairResultAsync(XamlRoot, result);
        }
    }

    /// <summary>
    /// Relaunches the same executable through the shell with the runas verb, which asks Windows for
    /// elevation, and then exits this instance. If the prompt is declined, Process.Start throws
    /// Win32Exception and this instance keeps running.
    /// </summary>
    private void OnRestartAsAdminClick(object sender, RoutedEventArgs e)
    {
        // MainModule can be null, and then the click does nothing.
        var exePath = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(exePath))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true, Verb = "runas" });
            App.Instance.Exit();
        }
        catch (Win32Exception)
        {
            // User cancelled UAC prompt; no action needed.
        }
    }

    /// <summary>
    /// Lists only enabled administrators from LocalUsers by user name. Unlike the members line, it
    /// leaves out disabled administrators and group members that are not local users.
    /// </summary>
    private static string BuildAdministratorRiskText(AccountSnapshot accounts)
    {
        var enabledAdministrators = accounts.LocalUsers
            .Where(user => user.IsEnabled && user.IsAdministrator)
            .Select(user => user.UserName)
            .ToList();
        if (enabledAdministrators.Count > 0)
        {
            return $"Active administrator account(s): {string.Join(", ", enabledAdministrators)}";
        }

        return "No active local user accounts are marked as administrators.";
    }

    /// <summary>
    /// Branch order sets the priority: an expected child with admin rights is flagged first, then
    /// any admin, then a disabled account, then a standard user. For example, an expected child
    /// "kid" who is a standard user gets the supporting message.
    /// </summary>
    private static string BuildRiskText(LocalUserAccount user, string expectedChildUserName)
    {
        if (IsExpectedChild(user, expectedChildUserName) && user.IsAdministrator)
        {
            return "This child account is currently an administrator. SolleTor Keeper works best when child accounts are standard users.";
        }

        if (user.IsAdministrator)
        {
            return user.IsBuiltIn
                ? "Built-in administrator account. Keep disabled unless explicitly needed."
                : "Administrator account. Use this role for parent setup and repairs.";
        }

        if (!user.IsEnabled)
        {
            return "Disabled account.";
        }

        return IsExpectedChild(user, expectedChildUserName)
            ? "Selected child account is a standard user, which supports SolleTor Keeper rules."
            : "Standard local user account.";
    }

    /// <summary>
    /// Built-in and other administrators both get "ADMIN". Only the expected child with admin
    /// rights gets "CHILD ADMIN".
    /// </summary>
    private static string BuildRiskLabel(LocalUserAccount user, string expectedChildUserName)
    {
        if (IsExpectedChild(user, expectedChildUserName) && user.IsAdministrator)
        {
            return "CHILD ADMIN";
        }
        if (user.IsAdministrator && !user.IsBuiltIn)
        {
            return "ADMIN";
        }
        if (user.IsAdministrator)
        {
            return "ADMIN";
        }
        if (!user.IsEnabled)
        {
            return "DISABLED";
        }
        return "STANDARD";
    }

    /// <summary>
    /// A blank expected name matches no one.
    /// </summary>
    private static bool IsExpectedChild(LocalUserAccount user, string expectedChildUserName)
    {
        return !string.IsNullOrWhiteSpace(expectedChildUserName) &&
            MatchesUserName(user.UserName, expectedChildUserName);
    }

    /// <summary>
    /// The user counts as an admin if a local account with that name is flagged as an
    /// administrator, or if the name appears among the Administrators members. Text up to a
    /// backslash is dropped from either side before comparing.
    /// </summary>
    private static bool IsCurrentUserAdministrator(AccountSnapshot accounts, string currentUserName)
    {
        return accounts.LocalUsers.Any(account => account.IsAdministrator && MatchesUserName(account.UserName, currentUserName)) ||
            accounts.AdministratorMembers.Any(member => MatchesUserName(member, currentUserName));
    }

    /// <summary>
    /// Applies only to built-in accounts, matched by the name "Administrator" or by a SID ending in
    /// "-500". A renamed built-in account is still found through its SID.
    /// </summary>
    private static bool IsBuiltInAdministratorAccount(LocalUserAccount account)
    {
        return account.IsBuiltIn &&
            (string.Equals(account.UserName, "Administrator", StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrWhiteSpace(account.Sid) && account.Sid.EndsWith("-500", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Keeps the part after the last backslash. For example, "PC\\parent" gives "parent", and a
    /// name with no backslash is returned unchanged.
    /// </summary>
    private static string GetCurrentUserShortName()
    {
        var name = WindowsIdentity.GetCurrent().Name;
        var slashIndex = name.LastIndexOf('\\');
        return slashIndex >= 0 ? name[(slashIndex + 1)..] : name;
    }

    /// <summary>
    /// True when the process identity is in the Administrators role. Under UAC this holds only for
    /// an elevated process.
    /// </summary>
    private static bool IsCurrentProcessElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// A plain message dialog with only a Close button, anchored to this page's XamlRoot.
    /// </summary>
    private async Task ShowAccountsMessageAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = message,
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close
        };
        await dialog.ShowAsync();
    }

    private static string FormatBoolean(bool value)
    {
        return value ? "Yes" : "No";
    }

    private static string FormatAccountStatus(bool isEnabled)
    {
        return isEnabled ? "Active" : "Inactive";
    }

    /// <summary>
    /// Compares names ignoring case after trimming and dropping everything up to the last
    /// backslash; null counts as empty. For example, " PC\\Parent " matches "parent".
    /// </summary>
    private static bool MatchesUserName(string left, string right)
    {
        static string Normalize(string value)
        {
            var normalized = (value ?? string.Empty).Trim();
            var slashIndex = normalized.LastIndexOf('\\');
            return slashIndex >= 0 ? normalized[(slashIndex + 1)..] : normalized;
        }

        return string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);
    }
}
