/*
 * Shows a setup page to a Windows user signed in to a standard account, asking whether the account
 * belongs to a parent or a kid and sending each answer down a different path. All choices, typed
 * passwords, errors and progress live in private fields, and Render rebuilds the whole visual tree
 * from them on load, on theme change and after every state change. The parent path may collect a
 * new password, writes a JSON payload to a temp file, runs an elevated process with it and waits,
 * then switches to a success view that asks the user to sign out and back in. The kid path lists
 * administrator accounts and offers to sign out.
 */
using SolleTor.Keeper.SimpleApp.Ui;
using SolleTor.Keeper.Windows;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Linq;
using System.Text.Json;

namespace SolleTor.Keeper.SimpleApp.Views;

using Ui = SolleTor.Keeper.SimpleApp.Ui.Ui;

public sealed class StandardAccountStartPage : Page
{
    /// <summary>
    /// Shown as a warning banner under the password fields, only when the current account needs a
    /// password before promotion.
    /// </summary>
    private const string PasswordSaveReminderText = "Save this password somewhere safe. SolleTor does not store it and cannot recover it. You will need it to sign in as an administrator, install apps, or change SolleTor on this PC.";

    private readonly KeeperSetupStartupDecision _decision;
    private readonly IReadOnlyList<AdminAccountSummary> _admins;
    /// <summary>
    /// The account candidate whose SID matches the current user's, compared without case; null when
    /// none matches, which makes NeedsPassword false and hides the password fields.
    /// </summary>
    private readonly ExistingAccountCandidate? _currentCandidate;
    /// <summary>
    /// Assigned at the start of every Render before any builder reads it, so the builders must only
    /// be called from Render.
    /// </summary>
    private Palette _p = null!;

    /// <summary>
    /// Null means neither option card is expanded yet; true expands the parent card and false
    /// expands the kid card.
    /// </summary>
    private bool? _isParentAccount;
    /// <summary>
    /// Once set by a successful promotion, Render shows the success view instead of the account
    /// choice; nothing on this page clears it again.
    /// </summary>
    private bool _promoted;
    /// <summary>
    /// Blocks a second promotion while one is running and disables the close and promote buttons in
    /// the meantime.
    /// </summary>
    private bool _busy;
    private string? _error;
    /// <summary>
    /// The typed passwords are kept here because each Render creates new PasswordBox controls;
    /// BuildPasswordPair copies these values back so text survives a rebuild.
    /// </summary>
    private string _password = string.Empty;
    private string _confirmPassword = string.Empty;

    public StandardAccountStartPage(KeeperSetupStartupDecision decision, IReadOnlyList<AdminAccountSummary> admins)
    {
        _decision = decision;
        _admins = admins;
        _currentCandidate = App.Instance.ParentAccountService.GetAllAccountCandidates()
            .FirstOrDefault(candidate => string.Equals(candidate.Sid, decision.CurrentUserSid, StringComparison.OrdinalIgnoreCase));
        Background = Ui.Transparent;
        // Rendering waits for Loaded, and a theme change rebuilds everything so the brushes taken
        // from Palette.For match the new theme.
        Loaded += (_, _) => Render();
        ActualThemeChanged += (_, _) => Render();
    }

    /// <summary>
    /// Evaluated on every access, so the password UI, validation and payload all follow the same
    /// candidate check.
    /// </summary>
    private bool NeedsPassword => _currentCandidate is not null
        && KeeperParentHandoffLogic.NeedsPasswordToPromote(_currentCandidate);

    private void Render()
    {
        _p = Palette.For(this);

        var column = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 580,
            Padding = new Thickness(24, 32, 24, 32),
        };

        if (_promoted)
        {
            RenderPromotedSuccess(column);
        }
        else
        {
            RenderAccountChoice(column);
        }

        // Replaces the page content wholesale; horizontal scrolling is off so wrapped text stays
        // within the column's MaxWidth of 580.
        Content = new ScrollViewer
        {
            HorizontalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = column,
        };
    }

    private void RenderPromotedSuccess(StackPanel column)
    {
        column.Children.Add(new Border
        {
            Width = 54, Height = 54,
            CornerRadius = new CornerRadius(27),
            Background = _p.AccentSoft,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 18),
            Child = Icons.SignInArrow(_p.Accent, 24),
        });
        column.Children.Add(Ui.Title(_decision.CurrentUserName + " is now an administrator", _p));

        var subtitle = Ui.Sub(
            "Sign out and sign right back in to this account so Windows applies your new administrator permissions. SolleTor setup opens by itself when you sign back in.",
            _p);
        column.Children.Add(subtitle);

        var steps = new StackPanel { Spacing = 10 };
        steps.Children.Add(NumberedLine("1. ", "Sign out of " + _decision.CurrentUserName + "."));
        steps.Children.Add(NumberedLine("2. ", "Sign back in as " + _decision.CurrentUserName + "."));
        steps.Children.Add(NumberedLine("3. ", "SolleTor setup opens automatically, ready to finish."));
        var stepsCard = Ui.Card(steps, _p, 18);
        stepsCard.Margin = new Thickness(0, 22, 0, 0);
        column.Children.Add(stepsCard);

        var closeButton = Ui.GhostButton("Close", _p);
        // Close only closes the main window; the account is left as it is.
        closeButton.Click += (_, _) => App.Instance.MainWindow.Close();
        var signOutButton = Ui.CompactPrimaryButton("Sign out now");
        // Same sign-out handler as the kid card: it sends the beacon, then signs the current user
        // out.
        signOutButton.Click += (_, _) =>
        {
            App.Instance.Beacon.Send("a-ho-signout");
            App.Instance.SessionManager.SignOutCurrentUser();
        };
        var footer = Ui.FooterBar(closeButton, signOutButton);
        footer.Margin = new Thickness(0, 28, 0, 0);
        column.Children.Add(footer);
    }

    private void RenderAccountChoice(StackPanel column)
    {
        column.Children.Add(new Border
        {
            Width = 54, Height = 54,
            CornerRadius = new CornerRadius(27),
            Background = _p.AccentSoft,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 18),
            Child = Icons.ShieldWarn(_p.Accent, 26),
        });

        // The question is built from the current user's name, so its wording follows whatever name
        // the startup decision holds.
        column.Children.Add(Ui.Title("Whose account is " + _decision.CurrentUserName + "?", _p));

        var lede = new TextBlock
        {
            FontFamily = Ui.TextFont,
            FontSize = 14.5,
            Foreground = _p.Muted,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        };
        lede.Inlines.Add(new Run { Text = "You're signed in as " });
        lede.Inlines.Add(new Run { Text = _decision.CurrentUserName, FontWeight = FontWeights.SemiBold, Foreground = _p.Ink });
        lede.Inlines.Add(new Run { Text = ", a standard account. Setting up SolleTor needs an administrator account." });
        column.Children.Add(lede);

        var cards = new StackPanel { Spacing = 12, Margin = new Thickness(0, 22, 0, 0) };
        cards.Children.Add(BuildParentOptionCard());
        cards.Children.Add(BuildKidOptionCard());
        column.Children.Add(cards);

        var closeButton = Ui.GhostButton("Close", _p);
        // Disabled while a promotion is running so the window is not closed in the middle of the
        // elevated step.
        closeButton.IsEnabled = !_busy;
        closeButton.Click += (_, _) => App.Instance.MainWindow.Close();
        // An empty panel fills the footer's second slot because this view has no primary action.
        var footer = Ui.FooterBar(closeButton, new StackPanel());
        footer.Margin = new Thickness(0, 24, 0, 0);
        column.Children.Add(footer);
    }

    private UIElement BuildParentOptionCard()
    {
        var isParentSelected = _isParentAccount == true;
        var body = new StackPanel { Spacing = 12 };

        body.Children.Add(BuildRadioHeader(
            isParentSelected,
            "This is my parent account",
            $"Make {_decision.CurrentUserName} an administrator using an existing administrator's permission.",
            () =>
            {
                // Tapping the already selected option returns early, so no duplicate beacon is
                // sent and the page is not rebuilt.
                if (_isParentAccount == true)
                {
                    return;
                }

                _isParentAccount = true;
                // Switching options drops any error left from an earlier promotion attempt.
                _error = null;
                App.Instance.Beacon.Send(Keeper.Windows.SetupBeacon.AccountOwnership(isSelf: true, isCurrentUserAdmin: false));
                Render();
            }));

        if (isParentSelected)
        {
            // When a password is needed, the fields and the save reminder appear above the
            // approval caption.
            if (NeedsPassword)
            {
                body.Children.Add(Ui.Caption(
                    $"{_decision.CurrentUserName} doesn't have a password yet. Set one so your kid can't sign in as an administrator.",
                    _p));
                body.Children.Add(BuildPasswordPair());
                body.Children.Add(Ui.WarnBanner(PasswordSaveReminderText, _p));
            }

            body.Children.Add(Ui.Caption(
                "Windows will ask for an existing administrator's permission to approve this change. After that, sign out and sign right back in to finish setup.",
                _p));

            // An error from validation, the elevation helper or an exception is shown only inside
            // the expanded parent card.
            if (!string.IsNullOrWhiteSpace(_error))
            {
                body.Children.Add(Ui.WarnBanner(_error!, _p));
            }

            // While busy the button reads "Promoting..." and is disabled; it is re-enabled by the
            // Render in OnPromoteSelfAsync's finally block.
            var promoteButton = Ui.CompactPrimaryButton(
                _busy ? "Promoting..." : $"Make {_decision.CurrentUserName} an administrator");
            promoteButton.IsEnabled = !_busy;
            promoteButton.HorizontalAlignment = HorizontalAlignment.Right;
            promoteButton.Click += async (_, _) => await OnPromoteSelfAsync();
            body.Children.Add(promoteButton);
        }

        return new Border
        {
            Child = body,
            Background = _p.Card,
            BorderBrush = isParentSelected ? _p.Accent : _p.Line,
            BorderThickness = isParentSelected ? new Thickness(1.5) : new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18),
        };
    }

    private UIElement BuildKidOptionCard()
    {
        // Only an explicit kid choice expands this card; the initial null leaves both cards
        // collapsed.
        var isKidSelected = _isParentAccount == false;

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(BuildRadioHeader(
            isKidSelected,
            "This is my kid's account",
            $"Keep {_decision.CurrentUserName} as a standard account and sign in to an administrator account.",
            () =>
            {
                if (_isParentAccount == false)
                {
                    return;
                }

                _isParentAccount = false;
                _error = null;
                App.Instance.Beacon.Send(Keeper.Windows.SetupBeacon.AccountOwnership(isSelf: false, isCurrentUserAdmin: false));
                Render();
            }));

        if (isKidSelected)
        {
            body.Children.Add(new TextBlock
            {
                Text = "Administrators on this PC",
                FontFamily = Ui.TextFont,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = _p.Muted,
            });

            var adminList = new StackPanel { Spacing = 8 };
            // With no administrators, a message replaces the list so the user still knows what to
            // do next.
            if (_admins.Count == 0)
            {
                adminList.Children.Add(Ui.Body("No enabled administrator accounts were found. Ask whoever manages this PC to sign in.", _p, _p.Muted));
            }
            else
            {
                // One timestamp is taken for all cards so every subtitle is measured against the
                // same moment.
                var now = DateTimeOffset.Now;
                foreach (var admin in _admins)
                {
                    adminList.Children.Add(BuildAdminCard(admin, now));
                }
            }

            body.Children.Add(adminList);
            body.Children.Add(Ui.Caption(
                "Is that your kid's administrator account? Sign in to it anyway. Setup helps you create a parent account from there.",
                _p));

            var signOutButton = Ui.CompactPrimaryButton("Sign out");
            signOutButton.HorizontalAlignment = HorizontalAlignment.Right;
            signOutButton.Click += (_, _) =>
            {
                App.Instance.Beacon.Send("a-ho-signout");
                App.Instance.SessionManager.SignOutCurrentUser();
            };
            body.Children.Add(signOutButton);
        }

        return new Border
        {
            Child = body,
            Background = _p.Card,
            BorderBrush = isKidSelected ? _p.Accent : _p.Line,
            BorderThickness = isKidSelected ? new Thickness(1.5) : new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18),
        };
    }

    /// <summary>
    /// Draws a radio-like circle, with an inner dot when selected, next to a title and caption; the
    /// whole row, not only the circle, raises onSelect when tapped.
    /// </summary>
    private UIElement BuildRadioHeader(bool selected, string title, string subtitle, Action onSelect)
    {
        var radio = new Border
        {
            Width = 20, Height = 20,
            CornerRadius = new CornerRadius(10),
            BorderBrush = selected ? _p.Accent : _p.Line,
            BorderThickness = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
            Child = selected
                ? new Border
                {
                    Width = 10, Height = 10,
                    CornerRadius = new CornerRadius(5),
                    Background = _p.Accent,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                }
                : null,
        };

        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = Ui.TextFont,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = _p.Ink,
        });
        text.Children.Add(Ui.Caption(subtitle, _p));

        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(radio, 0);
        Grid.SetColumn(text, 1);
        row.Children.Add(radio);
        row.Children.Add(text);

        row.Tapped += (_, _) => onSelect();
        return row;
    }

    private Grid BuildPasswordPair()
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var password = Ui.Password("Enter password");
        password.Password = _password;
        // Each change is pushed into the field at once, since the control itself is thrown away on
        // the next Render.
        password.PasswordChanged += (_, _) => _password = password.Password;

        var passwordPanel = new StackPanel { Spacing = 6 };
        passwordPanel.Children.Add(FieldLabel("Password"));
        passwordPanel.Children.Add(password);

        var confirmPassword = Ui.Password("Confirm password");
        confirmPassword.Password = _confirmPassword;
        confirmPassword.PasswordChanged += (_, _) => _confirmPassword = confirmPassword.Password;

        var confirmPanel = new StackPanel { Spacing = 6 };
        confirmPanel.Children.Add(FieldLabel("Confirm password"));
        confirmPanel.Children.Add(confirmPassword);

        Grid.SetColumn(passwordPanel, 0);
        Grid.SetColumn(confirmPanel, 1);
        grid.Children.Add(passwordPanel);
        grid.Children.Add(confirmPanel);
        return grid;
    }

    /// <summary>
    /// Shared label style for both password fields.
    /// </summary>
    private TextBlock FieldLabel(string text) => new()
    {
        Text = text,
        FontFamily = Ui.TextFont,
        FontSize = 13,
        FontWeight = FontWeights.SemiBold,
        Foreground = _p.Ink,
    };

    /// <summary>
    /// Runs the promotion: validates the password if one is needed, marks the page busy, hands a
    /// JSON payload file to an elevated process and waits, then records success or an error and
    /// always re-renders.
    /// </summary>
    private async Task OnPromoteSelfAsync()
    {
        // A second click while a run is in progress does nothing.
        if (_busy)
        {
            return;
        }

        // Validation runs before _busy is set, so a failure shows its message without entering the
        // busy state or creating any files.
        if (NeedsPassword)
        {
            var passwordError = KeeperParentHandoffLogic.ValidateExistingParentAccount(_currentCandidate!, _password, _confirmPassword);
            if (passwordError is not null)
            {
                App.Instance.Beacon.Send(Keeper.Windows.SetupBeacon.ParentHandoffResult("self", true, "val"));
                _error = passwordError;
                Render();
                return;
            }
        }

        // The page is rebuilt before the await so the disabled "Promoting..." button shows during
        // the wait.
        _busy = true;
        _error = null;
        Render();

        // A fresh GUID in "N" form, 32 hex digits without hyphens, gives each attempt its own
        // payload file; the error file sits beside it with ".err" appended.
        var payloadPath = Path.Combine(Path.GetTempPath(), $"solletor-promote-{Guid.NewGuid():N}.json");
        var errorPath = payloadPath + ".err";
        try
        {
            // The password goes into the payload only when NeedsPassword holds; otherwise the
            // field is null.
            var payload = new PromoteParentPayload(_decision.CurrentUserSid, _decision.CurrentUserName, NeedsPassword ? _password : null);
            File.WriteAllText(payloadPath, JsonSerializer.Serialize(payload));
            var arguments = KeeperParentHandoffLogic.BuildPromoteParentArguments(payloadPath);

            // Task.Run keeps the blocking wait for the elevated process off the UI thread; it
            // yields the launch result and the process exit code.
            var (result, exitCode) = await Task.Run(() => WindowsElevationHelper.TryRunElevatedAndWait(arguments, 60000));

            // If the process never launched, the exit code is ignored; a user cancel reports
            // "auth" and any other outcome "err", and the return still runs the finally block,
            // which clears busy, deletes the files and re-renders with the message.
            if (result.Outcome != ElevationAttemptOutcome.Launched)
            {
                var outcome = result.Outcome == ElevationAttemptOutcome.CancelledByUser ? "auth" : "err";
                App.Instance.Beacon.Send(Keeper.Windows.SetupBeacon.ParentHandoffResult("self", NeedsPassword, outcome));
                _error = result.Message;
                return;
            }

            // Only exit code 0 counts as success; any other code, negative ones included, takes
            // the error branch.
            if (exitCode == 0)
            {
                App.Instance.Beacon.Send(Keeper.Windows.SetupBeacon.ParentHandoffResult("self", NeedsPassword, "ok"));
                _promoted = true;
            }
            else
            {
                App.Instance.Beacon.Send(Keeper.Windows.SetupBeacon.ParentHandoffResult("self", NeedsPassword, "err"));
                // The elevated process may leave detail in the error file; its trimmed text is
                // shown when present, otherwise a generic message.
                var detail = File.Exists(errorPath) ? File.ReadAllText(errorPath).Trim() : string.Empty;
                _error = !string.IsNullOrWhiteSpace(detail)
                    ? detail
                    : "Could not make this account an administrator. Try again or sign in to an administrator account.";
            }
        }
        catch (Exception ex)
        {
            // Any exception from writing the payload, building the arguments or the elevated run
            // ends up as the shown error.
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
            // Cleanup failures are swallowed so the final Render always runs and the page never
            // stays stuck in the busy state.
            try
            {
                if (File.Exists(payloadPath))
                {
                    File.Delete(payloadPath);
                }

                if (File.Exists(errorPath))
                {
                    File.Delete(errorPath);
                }
            }
            catch
            {
            }

            // This rebuild shows the success view, the error banner or the re-enabled button,
            // depending on what the attempt set.
            Render();
        }
    }

    /// <summary>
    /// Builds one administrator row with an avatar and the name; the subtitle comes from the last
    /// logon time relative to nowLocal.
    /// </summary>
    private UIElement BuildAdminCard(AdminAccountSummary admin, DateTimeOffset nowLocal)
    {
        var row = new Grid { ColumnSpacing = 14 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var avatar = Ui.AvatarBadge(admin.UserName, _p, 38);

        var details = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        details.Children.Add(new TextBlock
        {
            Text = admin.UserName,
            FontFamily = Ui.TextFont,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = _p.Ink,
        });
        details.Children.Add(Ui.Caption(KeeperSetupStartupRouter.FormatAdminSubtitle(admin.LastLogonUtc, nowLocal), _p));

        Grid.SetColumn(avatar, 0);
        Grid.SetColumn(details, 1);
        row.Children.Add(avatar);
        row.Children.Add(details);

        return Ui.Card(row, _p, 14);
    }

    /// <summary>
    /// The number run is bold and the text run plain, both in one wrapping TextBlock so long steps
    /// wrap under the number.
    /// </summary>
    private TextBlock NumberedLine(string number, string text)
    {
        var block = new TextBlock
        {
            FontFamily = Ui.TextFont,
            FontSize = 14.5,
            Foreground = _p.Ink,
            TextWrapping = TextWrapping.Wrap,
        };
        block.Inlines.Add(new Run { Text = number, FontWeight = FontWeights.SemiBold });
        block.Inlines.Add(new Run { Text = text });
        return block;
    }
}
