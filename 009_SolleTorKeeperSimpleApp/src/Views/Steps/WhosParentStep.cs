/*
 * Runs the setup step where the signed-in user, treated as the kid, chooses a parent administrator
 * account, either by creating one or by picking an eligible existing one. The constructor reads
 * the current user and the account candidates, and each state change then calls Render again,
 * which builds the controls anew from the fields. Fields hold every typed value, so rebuilding
 * keeps the input. OnNextAsync validates the choice and prepares the account on a worker thread.
 * It then records journal entries, stores a pending handoff in the host state and the handoff
 * registry store, schedules a task for the parent, reports a beacon result and moves to the
 * sign-in-as-parent step. Failures show as a warning banner.
 */
using SolleTor.Keeper.SimpleApp.Ui;
using SolleTor.Keeper.Windows;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SolleTor.Keeper.SimpleApp.Views.Steps;

public sealed class WhosParentStep : StepBase
{
    /// <summary>
    /// This SID and the user name beside it belong to the user running setup. They are used to
    /// filter the candidates and to fill in the handoff.
    /// </summary>
    private readonly string _kidSid;
    private readonly string _kidUserName;
    /// <summary>
    /// The full list supplies the names passed to the new-account validation. The filtered list
    /// below feeds only the picker.
    /// </summary>
    private readonly IReadOnlyList<ExistingAccountCandidate> _allAccounts;
    private readonly IReadOnlyList<ExistingAccountCandidate> _eligibleExisting;
    /// <summary>
    /// Index into _eligibleExisting. Every read clamps it into range, and it starts at 0, the first
    /// eligible account.
    /// </summary>
    private int _selectedExistingIndex;
    /// <summary>
    /// Set while the account work runs, so the buttons are disabled and OnNextAsync ignores repeat
    /// calls.
    /// </summary>
    private bool _busy;
    private string? _error;
    /// <summary>
    /// Defaults to true, so the create card is expanded at first. With no eligible accounts it
    /// stays true, because only the existing card's header can clear it.
    /// </summary>
    private bool _createNew = true;
    private string _newAccountName = "Parent";
    private string _newPassword = string.Empty;
    private string _newConfirm = string.Empty;
    private string _existingPassword = string.Empty;
    private string _existingConfirm = string.Empty;

    public WhosParentStep(IWizardHost host)
        : base(host)
    {
        (_kidSid, _kidUserName) = WindowsElevationHelper.GetCurrentUser();
        _allAccounts = App.Instance.ParentAccountService.GetAllAccountCandidates();
        _eligibleExisting = KeeperParentHandoffLogic.FilterEligibleExistingParentAccounts(_allAccounts, _kidSid);
        Render();
    }

    private void Render()
    {
        var column = Column();
        column.Children.Add(Ui.Ui.Title("Who's the parent?", P));
        column.Children.Add(Ui.Ui.Sub("This account will be the PC's administrator. Your kid shouldn't know its password.", P));

        var options = new StackPanel { Spacing = 12, Margin = new Thickness(0, 22, 0, 0) };
        options.Children.Add(BuildCreateOptionCard());
        // The existing-account card appears only when at least one eligible account exists.
        // BuildExistingOptionCard relies on this, because its Math.Clamp calls need a non-empty
        // list.
        if (_eligibleExisting.Count > 0)
        {
            options.Children.Add(BuildExistingOptionCard());
        }

        column.Children.Add(options);

        if (!string.IsNullOrWhiteSpace(_error))
        {
            var banner = Ui.Ui.WarnBanner(_error!, P);
            banner.Margin = new Thickness(0, 14, 0, 0);
            column.Children.Add(banner);
        }

        var back = Ui.Ui.GhostButton("Back", P);
        // Back is disabled during the account work so the user cannot leave the step while it
        // runs.
        back.IsEnabled = !_busy;
        back.Click += (_, _) => Host.ShowWhoseAccount();

        // While busy, the label changes and the button is disabled. OnNextAsync still checks _busy
        // in case a click arrives before this re-render.
        var next = Ui.Ui.CompactPrimaryButton(_busy ? "Setting up..." : "Next");
        next.IsEnabled = !_busy;
        next.Click += async (_, _) => await OnNextAsync();

        column.Children.Add(Ui.Ui.FooterBar(back, next));
    }

    private UIElement BuildCreateOptionCard()
    {
        var inner = new StackPanel { Spacing = 12 };
        inner.Children.Add(BuildRadioHeader(
            selected: _createNew,
            title: "Create a parent account",
            subtitle: "A new administrator account, just for you.",
            onSelect: () => { if (!_createNew) { _createNew = true; _error = null; Render(); } }));

        if (_createNew)
        {
            var nameLabel = FieldLabel("Account name");
            var nameBox = Ui.Ui.Input("Parent");
            nameBox.Text = _newAccountName;
            // Each edit is written straight into the field without calling Render, so the box is
            // not rebuilt while the user types.
            nameBox.TextChanged += (_, _) => _newAccountName = nameBox.Text;

            var nameStack = new StackPanel { Spacing = 6 };
            nameStack.Children.Add(nameLabel);
            nameStack.Children.Add(nameBox);
            inner.Children.Add(nameStack);

            // The setter lambdas write to the create-mode fields. The existing-account card passes
            // its own pair of fields, so the two modes never share password text.
            var pair = BuildPasswordPair(_newPassword, _newConfirm, v => _newPassword = v, v => _newConfirm = v);
            inner.Children.Add(pair);

            inner.Children.Add(BuildPasswordReminderBanner());
        }

        return new Border
        {
            Child = inner,
            Background = P.Card,
            BorderBrush = _createNew ? P.Accent : P.Line,
            BorderThickness = _createNew ? new Thickness(1.5) : new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18),
        };
    }

    private UIElement BuildExistingOptionCard()
    {
        var selected = !_createNew;
        var inner = new StackPanel { Spacing = 12 };
        inner.Children.Add(BuildRadioHeader(
            selected: selected,
            title: "Use an account already on this PC",
            subtitle: "Pick an account you already use.",
            onSelect: () => { if (_createNew) { _createNew = false; _error = null; Render(); } }));

        if (selected)
        {
            var picker = Ui.Ui.Combo();
            foreach (var account in _eligibleExisting)
            {
                var adminBadge = account.IsAdministrator ? "Administrator" : "Standard";
                var authBadge = account.IsMicrosoftOrEntra ? "Microsoft account" : "Local account";
                var item = new ComboBoxItem
                {
                    Content = $"{account.UserName}  ({adminBadge} · {authBadge})",
                    Tag = account.Sid,
                };
                picker.Items.Add(item);
            }
            // Math.Clamp throws when its max is below its min, which would happen with Count 0.
            // This card is built only when the list is non-empty. The index is set before the
            // handler is attached, so this first assignment does not trigger a re-render.
            picker.SelectedIndex = Math.Clamp(_selectedExistingIndex, 0, _eligibleExisting.Count - 1);
            picker.SelectionChanged += (_, _) =>
            {
                // Skips -1 (no selection) and reselection of the same item. Picking a different
                // account clears both password boxes, so text typed for one account is never
                // applied to another.
                if (picker.SelectedIndex >= 0 && picker.SelectedIndex != _selectedExistingIndex)
                {
                    _selectedExistingIndex = picker.SelectedIndex;
                    _existingPassword = string.Empty;
                    _existingConfirm = string.Empty;
                    _error = null;
                    Render();
                }
            };
            inner.Children.Add(picker);

            var target = _eligibleExisting[Math.Clamp(_selectedExistingIndex, 0, _eligibleExisting.Count - 1)];
            // The branches are checked in order. A needed password comes first; otherwise a
            // Microsoft or Entra account needs none; otherwise the caption depends on
            // administrator status. For example, a standard local account that already has a
            // password gets the "will be made an administrator" caption.
            var needsPassword = KeeperParentHandoffLogic.NeedsPasswordToPromote(target);
            if (needsPassword)
            {
                inner.Children.Add(Ui.Ui.Caption(
                    $"{target.UserName} doesn't have a password yet. Set one so your kid can't sign in as an administrator.",
                    P));
                var pair = BuildPasswordPair(_existingPassword, _existingConfirm, v => _existingPassword = v, v => _existingConfirm = v);
                inner.Children.Add(pair);
                inner.Children.Add(BuildPasswordReminderBanner());
            }
            else if (target.IsMicrosoftOrEntra)
            {
                inner.Children.Add(Ui.Ui.Caption(
                    $"{target.UserName} uses a Microsoft account sign-in, so no new password is needed.",
                    P));
            }
            else
            {
                inner.Children.Add(Ui.Ui.Caption(
                    target.IsAdministrator
                        ? $"{target.UserName} is already an administrator with a password."
                        : $"{target.UserName} already has a password and will be made an administrator.",
                    P));
            }
        }

        return new Border
        {
            Child = inner,
            Background = P.Card,
            BorderBrush = selected ? P.Accent : P.Line,
            BorderThickness = selected ? new Thickness(1.5) : new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18),
        };
    }

    /// <summary>
    /// Builds a custom radio-style header. The whole grid reacts to taps, not only the dot, and the
    /// dot gets a filled inner circle only when selected.
    /// </summary>
    private UIElement BuildRadioHeader(bool selected, string title, string subtitle, Action onSelect)
    {
        var dot = new Border
        {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(2),
            BorderBrush = selected ? P.Accent : P.Line,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
            Child = selected
                ? new Border
                {
                    Width = 10,
                    Height = 10,
                    CornerRadius = new CornerRadius(5),
                    Background = P.Accent,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                }
                : null,
        };

        var textStack = new StackPanel { Spacing = 2 };
        textStack.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = Ui.Ui.TextFont,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = P.Ink,
        });
        textStack.Children.Add(Ui.Ui.Caption(subtitle, P));

        // An Auto column sizes to the 20-pixel dot, and a star column gives the text the remaining
        // width.
        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(dot, 0); Grid.SetColumn(textStack, 1);
        header.Children.Add(dot); header.Children.Add(textStack);
        header.Tapped += (_, _) => onSelect();
        return header;
    }

    /// <summary>
    /// Starts both boxes from the stored values so a re-render keeps them, and reports every change
    /// through the callbacks.
    /// </summary>
    private Grid BuildPasswordPair(string initialPassword, string initialConfirm, Action<string> onPasswordChanged, Action<string> onConfirmChanged)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var pwBox = Ui.Ui.Password("Enter password");
        pwBox.Password = initialPassword;
        pwBox.PasswordChanged += (_, _) => onPasswordChanged(pwBox.Password);

        var pwStack = new StackPanel { Spacing = 6 };
        pwStack.Children.Add(FieldLabel("Password"));
        pwStack.Children.Add(pwBox);

        var confirmBox = Ui.Ui.Password("Confirm password");
        confirmBox.Password = initialConfirm;
        confirmBox.PasswordChanged += (_, _) => onConfirmChanged(confirmBox.Password);

        var confirmStack = new StackPanel { Spacing = 6 };
        confirmStack.Children.Add(FieldLabel("Confirm password"));
        confirmStack.Children.Add(confirmBox);

        Grid.SetColumn(pwStack, 0);
        Grid.SetColumn(confirmStack, 1);
        grid.Children.Add(pwStack);
        grid.Children.Add(confirmStack);
        return grid;
    }

    private Border BuildPasswordReminderBanner()
    {
        return Ui.Ui.WarnBanner(
            "Save this password somewhere safe. SolleTor does not store it and cannot recover it. You will need it to sign in as an administrator, install apps, or change SolleTor on this PC.",
            P);
    }

    private TextBlock FieldLabel(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontFamily = Ui.Ui.TextFont,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = P.Ink,
        };
    }

    private async Task OnNextAsync()
    {
        // Guards against a second run starting while the first is still awaiting.
        if (_busy) return;

        string? validationError;
        ExistingAccountCandidate? existingTarget = null;
        if (_createNew)
        {
            // Passes the names of all accounts, not just the eligible ones, so the new name can be
            // checked against every existing account.
            validationError = KeeperParentHandoffLogic.ValidateNewParentAccount(
                _newAccountName, _newPassword, _newConfirm, _allAccounts.Select(a => a.UserName));
        }
        else
        {
            // Falls back to null when the list is empty, leaving ValidateExistingParentAccount to
            // report that no account is chosen.
            existingTarget = _eligibleExisting.Count > 0
                ? _eligibleExisting[Math.Clamp(_selectedExistingIndex, 0, _eligibleExisting.Count - 1)]
                : null;
            validationError = KeeperParentHandoffLogic.ValidateExistingParentAccount(
                existingTarget, _existingPassword, _existingConfirm);
        }

        // Beacon codes: "new" means create, "ex-a" means an existing administrator, and "ex-s"
        // means any other existing choice, including a null target. Both values are computed
        // before validation so that failures are reported with them too.
        var beaconMode = _createNew ? "new" : (existingTarget?.IsAdministrator == true ? "ex-a" : "ex-s");
        var beaconSetPw = _createNew || (existingTarget != null && KeeperParentHandoffLogic.NeedsPasswordToPromote(existingTarget));
        // A validation failure reports "val", shows the message and returns without setting _busy,
        // so the user can correct the input and retry.
        if (validationError is not null)
        {
            App.Instance.Beacon.Send(SetupBeacon.ParentHandoffResult(beaconMode, beaconSetPw, "val"));
            _error = validationError;
            Render();
            return;
        }

        // Marks the step busy and re-renders before the first await, so the disabled "Setting
        // up..." button is visible during the work.
        _busy = true;
        _error = null;
        Render();

        try
        {
            LocalAccountInfo parentAccount;
            bool autoRemove;
            bool setPassword;
            if (_createNew)
            {
                // The name is trimmed but the password is not. Both are copied into locals so the
                // worker-thread lambda does not read fields that the UI thread could change.
                var name = _newAccountName.Trim();
                var pw = _newPassword;
                // Account creation runs on the thread pool to keep the UI responsive. The await
                // resumes here afterwards.
                parentAccount = await Task.Run(() => App.Instance.ParentAccountService.CreateParentAdministratorAccount(name, pw));
                // Only an account created here is flagged for automatic removal. An existing
                // account gets false.
                autoRemove = true;
                setPassword = true;
                // A new account produces two journal records, one for the creation and one for the
                // administrator grant.
                App.Instance.Journal.Append(new KeeperAccountMutationRecord
                {
                    Kind = KeeperAccountMutationKind.CreatedAccount,
                    TargetUserName = parentAccount.UserName,
                    TargetSid = parentAccount.Sid,
                    Details = "Created by SimpleApp setup as a passworded parent administrator account.",
                });
                App.Instance.Journal.Append(new KeeperAccountMutationRecord
                {
                    Kind = KeeperAccountMutationKind.AddedToAdministrators,
                    TargetUserName = parentAccount.UserName,
                    TargetSid = parentAccount.Sid,
                    Details = "New parent account granted administrator rights for setup handoff.",
                });
            }
            else
            {
                var target = existingTarget!;
                var needsPassword = KeeperParentHandoffLogic.NeedsPasswordToPromote(target);
                // A null password is passed when the account needs none, for example a Microsoft
                // or Entra account, or a local account that already has a password.
                var pw = needsPassword ? _existingPassword : null;
                parentAccount = await Task.Run(() => App.Instance.ParentAccountService.EnsureParentAccountReady(target, pw));
                autoRemove = false;
                setPassword = needsPassword;
                // An AddedToAdministrators record is written only when the account was not already an
                // administrator.
                if (!target.IsAdministrator)
                {
                    App.Instance.Journal.Append(new KeeperAccountMutationRecord
                    {
                        Kind = KeeperAccountMutationKind.AddedToAdministrators,
                        TargetUserName = parentAccount.UserName,
                        TargetSid = parentAccount.Sid,
                        Details = "Existing account granted administrator rights as parent during setup handoff.",
                    });
                }
            }

            // The pending handoff and the parent identity are stored together. The admin SID lists
            // are reset to empty, so any earlier approvals or removals are dropped.
            Host.State.ParentHandoff = KeeperParentHandoffLogic.CreatePendingHandoff(
                parentAccount.Sid, parentAccount.UserName, _kidSid, _kidUserName, autoRemove, setPassword);
            Host.State.ParentWindowsSid = parentAccount.Sid;
            Host.State.ParentWindowsUserName = parentAccount.UserName;
            Host.State.ApprovedAdminSids = new List<string>();
            Host.State.RemovedAdminSids = new List<string>();
            // The saved resume step is "admins" when a remote device ID is configured, and
            // "welcome" otherwise. The state is saved before the registry write below.
            Host.State.WizardStep = string.IsNullOrWhiteSpace(CompanionConfiguration.GetRemoteDeviceId()) ? "welcome" : "admins";
            Host.SaveState();

            // The handoff lease expires DefaultLeaseDuration after the current UTC time.
            App.Instance.HandoffRegistryStore.WriteHandoff(Host.State.ParentHandoff!, DateTimeOffset.UtcNow + KeeperSetupHandoffRegistryStore.DefaultLeaseDuration);
            // Called after the write so a reload picks up the new handoff.
            App.Instance.HandoffRegistryStore.SignalRsReload();

            // ProcessPath can be null or empty. In that case no task is scheduled and the step
            // still continues.
            var exePath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(exePath))
            {
                await Task.Run(() => App.Instance.HandoffTaskScheduler.ScheduleForParent(parentAccount.Sid, exePath));
            }

            // The success beacon reports the password flag that was actually used, not the value
            // estimated before validation.
            App.Instance.Beacon.Send(SetupBeacon.ParentHandoffResult(beaconMode, setPassword, "ok"));

            // Busy is cleared without a re-render, because the host replaces this step with the
            // sign-in step.
            _busy = false;
            Host.ShowSignInAsParent();
        }
        catch (Exception ex)
        {
            // Any exception from the account, journal, state, registry or scheduler calls ends
            // here and is shown as a banner. Steps already completed before the exception are not
            // reversed here.
            App.Instance.Beacon.Send(SetupBeacon.ParentHandoffResult(beaconMode, beaconSetPw, "err"));
            _busy = false;
            _error = ex.Message;
            Render();
        }
    }
}
