/*
 * Builds and shows the app's WinUI ContentDialogs: guidance for adding a child account,
 * confirmations before a repair or before disabling the recovery environment, a two-step local
 * password prompt, and read-only detail and result views. Every public method takes the caller's
 * XamlRoot, which a WinUI ContentDialog needs in order to open in the right window. Each method
 * awaits ShowAsync, so callers run on the UI thread and get the user's choice back as a bool or
 * string. Password entry is checked inside the entry dialog's primary-button handler, and a
 * separate confirmation dialog follows. Settings links go through WindowsSettingsLauncher, and
 * when it reports failure a dialog with manual instructions is shown instead.
 */
using SolleTor.Keeper.Contracts;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SolleTor.Keeper.App.Services;

/// <summary>
/// Stateless: each call builds a new control tree and attaches new handlers, so nothing created by
/// one call is reused by another.
/// </summary>
public static class KeeperDialogService
{
    /// <summary>
    /// Explains how to add a child account, then opens the Settings page that matches the pressed
    /// button. Closing the dialog or dismissing it with Escape ends the method without opening
    /// anything.
    /// </summary>
    public static async Task OfferAddChildAccountHelpAsync(XamlRoot xamlRoot)
    {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = "Windows 11 usually adds a child account from Settings > Accounts > Family. After the account is added, sign in once as the child so Windows creates the local profile, then return here and run the review again.",
            TextWrapping = TextWrapping.WrapWholeWords,
        });
        panel.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Informational,
            Title = "Recommended path",
            Message = "Use a dedicated child account and keep the Windows account as a standard user. That gives SolleTor Keeper the best account boundary to protect.",
        });
        panel.Children.Add(new TextBlock
        {
            Text = "In Settings: choose Add someone or Add account, sign in with the child account or create one, finish setup, then keep the account type as Standard user if Windows asks.",
            TextWrapping = TextWrapping.WrapWholeWords,
        });
        panel.Children.Add(new TextBlock
        {
            Text = "If the Family page is not available on this Windows edition, use Other users and add the account there.",
            TextWrapping = TextWrapping.WrapWholeWords,
        });

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "Add a child account",
            Content = panel,
            PrimaryButtonText = "Open Family settings",
            SecondaryButtonText = "Open Other users",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Primary,
        };

        // Any later dialog is awaited only after this one has closed, because WinUI allows only
        // one ContentDialog open at a time.
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            // A false result from the launcher means Settings did not open, so the same path is
            // given to the user as text instead.
            if (!await WindowsSettingsLauncher.OpenFamilySettingsAsync())
            {
                await ShowSettingsLaunchFallbackAsync(xamlRoot, "Open Windows Settings, then go to Accounts > Family.");
            }

            return;
        }

        if (result == ContentDialogResult.Secondary)
        {
            if (!await WindowsSettingsLauncher.OpenOtherUsersSettingsAsync())
            {
                await ShowSettingsLaunchFallbackAsync(xamlRoot, "Open Windows Settings, then go to Accounts > Other users.");
            }
        }
    }

    /// <summary>
    /// Returns true only when the primary button is pressed; Cancel, Escape or dismissal all return
    /// false. The description and target lines are added only when they hold non-whitespace text,
    /// so an action with neither shows just the prompt.
    /// </summary>
    public static async Task<bool> ConfirmRepairAsync(XamlRoot xamlRoot, RepairActionDefinition action, string prompt)
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = prompt, TextWrapping = TextWrapping.WrapWholeWords });
        if (!string.IsNullOrWhiteSpace(action.Description))
        {
            panel.Children.Add(new TextBlock
            {
                Text = action.Description,
                Foreground = Application.Current.Resources["KeeperSecondaryTextBrush"] as Brush,
                TextWrapping = TextWrapping.WrapWholeWords,
            });
        }

        if (!string.IsNullOrWhiteSpace(action.Target))
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Target: " + action.Target,
                Foreground = Application.Current.Resources["KeeperSecondaryTextBrush"] as Brush,
                TextWrapping = TextWrapping.WrapWholeWords,
            });
        }

        // Close is the default button, so pressing Enter cancels rather than running the action.
        // An action key that starts with open- in any case, such as OPEN-x, is labelled Open
        // Settings; any other key is labelled Run repair.
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = action.Title,
            Content = panel,
            PrimaryButtonText = action.ActionKey.StartsWith("open-", StringComparison.OrdinalIgnoreCase) ? "Open Settings" : "Run repair",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };

        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Requires an explicit acknowledgement. The primary button starts disabled and is enabled only
    /// while the checkbox is ticked, so a true result means the user ticked the box and then
    /// pressed Disable WinRE.
    /// </summary>
    public static async Task<bool> ConfirmWindowsRecoveryEnvironmentDisableAsync(XamlRoot xamlRoot)
    {
        var confirmation = new CheckBox { Content = "I understand that built-in Windows recovery will be unavailable until I re-enable it.", IsChecked = false };
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = "This advanced protection disables Windows Recovery Environment with reagentc.exe /disable.",
            TextWrapping = TextWrapping.WrapWholeWords,
        });
        panel.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Warning,
            Title = "Recoverability tradeoff",
            Message = "Shift+Restart recovery, Advanced startup, automatic repair, Reset this PC, and the built-in recovery command prompt may become unavailable.",
        });
        panel.Children.Add(new TextBlock
        {
            Text = "This can deter the common offline trick of booting into built-in recovery and replacing files such as utilman.exe, but it is not protection against external boot media or a determined physical attacker.",
            TextWrapping = TextWrapping.WrapWholeWords,
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Keep external Windows install or recovery media available. You can re-enable WinRE later from an elevated command prompt with: reagentc.exe /enable",
            TextWrapping = TextWrapping.WrapWholeWords,
        });
        panel.Children.Add(confirmation);
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "Disable Windows Recovery Environment?",
            Content = panel,
            PrimaryButtonText = "Disable WinRE",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            IsPrimaryButtonEnabled = false,
        };

        // The handlers need the dialog instance, so they are attached after it is created.
        // Unticking the box disables the button again.
        confirmation.Checked += (_, _) => dialog.IsPrimaryButtonEnabled = true;
        confirmation.Unchecked += (_, _) => dialog.IsPrimaryButtonEnabled = false;
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Repeats until the user either cancels entry, which returns null, or confirms a validated
    /// password. Pressing Back on the confirmation opens a new entry dialog with empty boxes
    /// instead of returning.
    /// </summary>
    public static async Task<string?> PromptForLocalAccountPasswordAsync(XamlRoot xamlRoot, string userName)
    {
        while (true)
        {
            var password = await PromptForLocalAccountPasswordEntryAsync(xamlRoot, userName);
            // Entry returns null on cancel. An accepted entry is never empty, because validation
            // rejects blank passwords, so in practice this check ends the loop only on cancel.
            if (string.IsNullOrEmpty(password))
            {
                return null;
            }

            if (await ConfirmLocalAccountPasswordChangeAsync(xamlRoot, userName))
            {
                return password;
            }
        }
    }

    /// <summary>
    /// Setting args.Cancel in PrimaryButtonClick keeps the dialog open and shows the validation
    /// message. The password is therefore returned only after ValidatePassword accepts it; any
    /// other way of closing returns null.
    /// </summary>
    private static async Task<string?> PromptForLocalAccountPasswordEntryAsync(XamlRoot xamlRoot, string userName)
    {
        var passwordInput = CreatePasswordInput("New password", "Enter a strong password", out var passwordBox);
        var confirmPasswordInput = CreatePasswordInput("Confirm password", "Re-enter the password", out var confirmPasswordBox);
        // Stays collapsed until validation fails, and any edit in either box collapses it again so
        // a stale message does not stay on screen.
        var errorText = new TextBlock { Foreground = new SolidColorBrush(Colors.Firebrick), TextWrapping = TextWrapping.WrapWholeWords, Visibility = Visibility.Collapsed };
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = "Set a new password for local account '" + userName + "'. The password is sent to Windows only and is not stored in reports or history.",
            TextWrapping = TextWrapping.WrapWholeWords,
        });
        panel.Children.Add(passwordInput);
        panel.Children.Add(confirmPasswordInput);
        panel.Children.Add(new TextBlock
        {
            Text = "Use at least 12 characters with a mix of letters, numbers, and symbols. Windows may apply additional password policy rules.",
            TextWrapping = TextWrapping.WrapWholeWords,
        });
        panel.Children.Add(errorText);
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "Set strong password",
            Content = panel,
            PrimaryButtonText = "Set password",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };

        dialog.PrimaryButtonClick += (_, args) =>
        {
            var validationMessage = ValidatePassword(userName, passwordBox.Password, confirmPasswordBox.Password);
            // An empty or whitespace message means every rule passed, so the dialog may close with
            // the Primary result.
            if (string.IsNullOrWhiteSpace(validationMessage))
            {
                return;
            }

            args.Cancel = true;
            errorText.Text = validationMessage;
            errorText.Visibility = Visibility.Visible;
        };
        passwordBox.PasswordChanged += (_, _) => errorText.Visibility = Visibility.Collapsed;
        confirmPasswordBox.PasswordChanged += (_, _) => errorText.Visibility = Visibility.Collapsed;

        return await dialog.ShowAsync() == ContentDialogResult.Primary ? passwordBox.Password : null;
    }

    /// <summary>
    /// Places a PasswordBox and a reveal toggle button in a two-column grid. The grid is returned
    /// for layout, and the box comes back through the out parameter so the caller can read Password
    /// and subscribe to PasswordChanged.
    /// </summary>
    private static Grid CreatePasswordInput(string header, string placeholderText, out PasswordBox passwordBox)
    {
        passwordBox = new PasswordBox
        {
            Header = header,
            MinWidth = 0,
            PasswordRevealMode = PasswordRevealMode.Hidden,
            PlaceholderText = placeholderText,
        };

        var eyeIcon = new TextBlock
        {
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 16,
            Foreground = new SolidColorBrush(Colors.Black),
            HorizontalAlignment = HorizontalAlignment.Center,
            IsHitTestVisible = false,
            IsTextSelectionEnabled = false,
            Text = "\uE890",
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Bottom alignment keeps the button level with the text field rather than with the header
        // above it.
        var revealButton = new Button
        {
            Width = 44,
            MinWidth = 44,
            MaxWidth = 44,
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Bottom,
            Content = eyeIcon,
        };
        ToolTipService.SetToolTip(revealButton, "Show password");

        // C# does not allow an out parameter to be used inside a lambda, so the click handler
        // works on this local copy.
        var targetPasswordBox = passwordBox;
        // The handler captures this toggle state. Each call makes its own copy, so the
        // new-password and confirm boxes reveal independently.
        var isPasswordVisible = false;
        revealButton.Click += (_, _) =>
        {
            isPasswordVisible = !isPasswordVisible;
            targetPasswordBox.PasswordRevealMode = isPasswordVisible
                ? PasswordRevealMode.Visible
                : PasswordRevealMode.Hidden;
            ToolTipService.SetToolTip(
                revealButton,
                isPasswordVisible ? "Hide password" : "Show password");
        };

        // The star column gives the box all the width left after the fixed 44-pixel button column
        // and the 8-pixel gap. With MinWidth 420, the box gets at least 420 - 44 - 8 = 368.
        var layout = new Grid { ColumnSpacing = 8, MinWidth = 420 };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
        Grid.SetColumn(passwordBox, 0);
        Grid.SetColumn(revealButton, 1);
        layout.Children.Add(passwordBox);
        layout.Children.Add(revealButton);
        return layout;
    }

    /// <summary>
    /// Second step of the password flow. It returns true on Set password and false on Back, Escape
    /// or dismissal; a false result sends PromptForLocalAccountPasswordAsync back to entry. Back is
    /// the default, so pressing Enter does not commit.
    /// </summary>
    private static async Task<bool> ConfirmLocalAccountPasswordChangeAsync(XamlRoot xamlRoot, string userName)
    {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = "Set this as the new local Windows password for '" + userName + "'?",
            TextWrapping = TextWrapping.WrapWholeWords,
        });
        panel.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Informational,
            Title = "Remember this password",
            Message = "SolleTor does not store this password and cannot recover it later. Keep it in a trusted password manager or another secure place.",
        });
        panel.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Warning,
            Title = "Windows policy may still reject it",
            Message = "Windows applies local password policy after you confirm. If the password is rejected, choose a different strong password and try again.",
        });
        panel.Children.Add(new TextBlock
        {
            Text = "If this is the built-in Administrator account, keep the password available for recovery use but leave the account inactive for everyday setup.",
            TextWrapping = TextWrapping.WrapWholeWords,
        });

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "Confirm password change",
            Content = panel,
            PrimaryButtonText = "Set password",
            CloseButtonText = "Back",
            DefaultButton = ContentDialogButton.Close,
        };

        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Shows the text in a fixed 760 by 420 scroll area in a monospace font. NoWrap keeps long
    /// lines whole, horizontal scrolling reaches their ends, and the text can be selected and
    /// copied.
    /// </summary>
    public static async Task ShowDetailsAsync(XamlRoot xamlRoot, string title, string detailText)
    {
        var textBlock = new TextBlock
        {
            Text = NormalizeDialogText(detailText),
            FontFamily = new FontFamily("Consolas"),
            IsTextSelectionEnabled = true,
            TextWrapping = TextWrapping.NoWrap,
        };

        var scrollViewer = new ScrollViewer
        {
            Width = 760,
            Height = 420,
            Content = textBlock,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Enabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Enabled,
        };

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = title,
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close,
            Content = scrollViewer,
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// A null value becomes empty. \r\n is replaced first so that the lone-\r pass does not turn it
    /// into two line breaks. For example, "a\r\nb\rc" becomes "a\nb\nc", and then each \n becomes
    /// Environment.NewLine.
    /// </summary>
    private static string NormalizeDialogText(string value)
    {
        return (value ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\r", "\n", StringComparison.Ordinal)
            .Replace("\n", Environment.NewLine, StringComparison.Ordinal);
    }

    /// <summary>
    /// The title follows Succeeded. A blank Message is replaced with a sentence naming the Target,
    /// so the dialog never opens empty.
    /// </summary>
    public static async Task ShowRepairResultAsync(XamlRoot xamlRoot, RepairExecutionResult result)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = result.Succeeded ? "Repair completed" : "Repair failed",
            Content = string.IsNullOrWhiteSpace(result.Message)
                ? "Windows did not return details for target '" + result.Target + "'."
                : result.Message,
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close,
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// Appends a fixed follow-up sentence to the caller's Settings path. It is shown after either
    /// launcher failure in OfferAddChildAccountHelpAsync.
    /// </summary>
    private static async Task ShowSettingsLaunchFallbackAsync(XamlRoot xamlRoot, string instruction)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "Open Settings manually",
            Content = instruction + " Add the child account, sign in once as that child, then return to SolleTor Keeper and run the review again.",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close,
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// Checks the rules in order and returns the first failure message, or an empty string when all
    /// of them pass. The dialog handler treats any blank result as success.
    /// </summary>
    private static string ValidatePassword(string userName, string password, string confirmedPassword)
    {
        if (string.IsNullOrWhiteSpace(password))
        {
            return "Enter a password.";
        }

        // The comparison is ordinal, so case and every character must match exactly. A mismatch is
        // reported before length, so the pair has to agree before the other rules are applied.
        if (!string.Equals(password, confirmedPassword, StringComparison.Ordinal))
        {
            return "The passwords do not match.";
        }

        // Counts UTF-16 chars. A 12-character password passes, and an 11-character one fails here.
        if (password.Length < 12)
        {
            return "Use at least 12 characters.";
        }

        // Skipped for a blank user name, because every string contains the empty string and the
        // check would reject every password. The match ignores case: for user kid, Kid2024!Secret
        // is rejected.
        if (!string.IsNullOrWhiteSpace(userName) && password.Contains(userName, StringComparison.OrdinalIgnoreCase))
        {
            return "Do not include the account name in the password.";
        }

        // Counts how many of four classes appear: upper, lower, digit, and any other character,
        // including spaces and punctuation. At least three are needed. For example, correcthorse12
        // has only lower and digit (2) and fails, while Correcthorse12 adds upper (3) and passes.
        var categoryCount = 0;
        if (password.Any(char.IsUpper))
        {
            categoryCount++;
        }

        if (password.Any(char.IsLower))
        {
            categoryCount++;
        }

        if (password.Any(char.IsDigit))
        {
            categoryCount++;
        }

        if (password.Any(character => !char.IsLetterOrDigit(character)))
        {
            categoryCount++;
        }

        return categoryCount < 3 ? "Use a mix of letters, numbers, and symbols." : string.Empty;
    }
}
