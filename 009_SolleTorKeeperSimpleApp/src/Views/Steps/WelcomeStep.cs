/*
 * Drives the pairing step of a setup wizard: it shows either a signed-in screen or a code form,
 * claims a pairing with the entered code, then polls for the parent's decision and advances the
 * host wizard once it is approved. Render decides which screen to build, and the Pair button hands
 * off to RenderWaiting. A rejected or expired code sends control back to Render, with a notice
 * appended by ShowNotice. One _busy flag is shared by every button handler, the wait and the
 * on-open check, so only one claim, wait or enrollment runs at a time, and a late on-open result
 * does not replace a screen the user is already acting on.
 */
#nullable disable
using SolleTor.Keeper.SimpleApp.Ui;
using SolleTor.Keeper.Windows;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace SolleTor.Keeper.SimpleApp.Views.Steps;

/// <summary>
/// First step of a fresh install: pair this computer by entering the 6-digit code the parent gets from the web site
/// or the Android app, then wait for the parent to approve it.
/// </summary>
public sealed class WelcomeStep : StepBase
{
    /// <summary>
    /// Space between a label and its input, also reused as the top margin of status lines and
    /// notices.
    /// </summary>
    private const double LabelGutter = 12;
    /// <summary>
    /// Space below each form row, also used as the spacing between bullets in the why dialog.
    /// </summary>
    private const double RowGap = 10;
    /// <summary>
    /// Set while a claim, a wait for the decision or an enrollment is running; handlers return
    /// early while it is true, and the on-open check drops its result if it is set.
    /// </summary>
    private bool _busy;

    public WelcomeStep(IWizardHost host) : base(host)
    {
        Render();
        // Not awaited, so the form is visible at once and this check can later switch to the
        // waiting screen, advance, or append a notice.
        CheckOnOpenAsync();
    }

    /// <summary>
    /// Check, once, whether this machine already has a pairing under way, so the person who opens the wizard again
    /// sees where it stands instead of being asked for a code.
    /// </summary>
    private async Task CheckOnOpenAsync()
    {
        // Same test as in Render; when it holds, there is no pending pairing to look up.
        if (App.Instance.RemoteClient.HasParentSession ||
            !string.IsNullOrWhiteSpace(CompanionConfiguration.GetRemoteDeviceId()))
        {
            return; // signed in: Render already shows the signed-in screen
        }

        try
        {
            var result = await App.Instance.RemoteClient.CheckPairingAsync(Environment.MachineName);
            // If the user has already pressed Pair, their own flow owns the screen and the stale
            // result is dropped; a "paired" status needs nothing here either.
            if (_busy || result.Status == "paired")
            {
                return;
            }

            // A null outcome means a claimed code is still pending, so the waiting screen is built
            // and starts polling.
            var outcome = PairingApprovalWait.Ends(result.Status);
            if (outcome == null)
            {
                RenderWaiting(Column());
                return;
            }

            // Approved: the code was typed here and the parent's decision landed while the wizard was closed.
            // Rejected: the code is dead, so the form stays and says why.
            if (outcome == PairingWaitOutcome.Approved)
            {
                Host.Advance();
            }
            else if (outcome == PairingWaitOutcome.Rejected)
            {
                ShowNotice("This PC was declined. To pair it, get a new code from the web site or the Android app.");
            }
        }
        catch
        {
            // Best effort: the form is still there to retry from.
        }
    }

    private void Render()
    {
        // Both screens are built into the panel returned by Column(), and ShowNotice later appends
        // to the StackPanel held in Content.
        var column = Column();
        if (App.Instance.RemoteClient.HasParentSession ||
            !string.IsNullOrWhiteSpace(CompanionConfiguration.GetRemoteDeviceId()))
        {
            RenderSignedIn(column);
            return;
        }

        column.Children.Add(Ui.Ui.Title("Pair with SolleTor", P));
        column.Children.Add(WhyButton());
        column.Children.Add(Ui.Ui.Sub("Type the 6-digit pairing code.", P));

        column.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 6, 0, 0),
            Children =
            {
                SourcesText("Get a code from:"),
                HelpLink("Web site", PairingHelp.WebUri, "PairingGetCodeWebLink", "a-g-web"),
                SourcesText("or"),
                HelpLink("Android app", PairingHelp.AppUri, "PairingGetAppLink", "a-g-app"),
            },
        });

        // Labels size to their text and inputs take the remaining width; NextRow adds one row per
        // field.
        var form = new Grid { Margin = new Thickness(0, 24, 0, 0) };
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        column.Children.Add(form);

        var pairingCode = Ui.Ui.Input("###-###");
        // Seven characters so a pasted "123-456" fits as well as the bare 123456.
        pairingCode.MaxLength = 7;
        AddField(form, "Pairing code", pairingCode);

        // Hidden until validation or a claim fails; the same line is rewritten on each attempt.
        var status = Ui.Ui.Caption(string.Empty, P, P.Warn);
        status.Margin = new Thickness(0, LabelGutter, 0, 0);
        status.Visibility = Visibility.Collapsed;
        column.Children.Add(status);

        var pair = Ui.Ui.PrimaryButton("Pair PC");
        pair.Margin = new Thickness(0, 20, 0, 0);
        pair.Click += async (_, _) =>
        {
            if (_busy)
            {
                return;
            }

            // Example: " 123-456 " trims to "123-456" and becomes "123456", which passes; "12345"
            // or "12a456" fails below, and only the status line changes.
            var code = (pairingCode.Text ?? string.Empty).Trim().Replace("-", "");
            if (code.Length != 6 || !code.All(char.IsDigit))
            {
                status.Text = "Enter a 6-digit numeric pairing code.";
                status.Visibility = Visibility.Visible;
                return;
            }

            // The flag and the disabled button together stop a double click from starting a second
            // claim while the first is in flight.
            _busy = true;
            pair.IsEnabled = false;
            try
            {
                await App.Instance.RemoteClient.ClaimPairingAsync(code, Environment.MachineName);
                App.Instance.Beacon.Send(SetupBeacon.ClaimResult(null));
                // Must be cleared before RenderWaiting, because the wait it starts returns at once
                // while _busy is true and would never poll.
                _busy = false;
                RenderWaiting(Column());
            }
            catch (Exception ex)
            {
                // The beacon gets the exception, and the form stays with Pair enabled again so a
                // corrected code can be retried.
                App.Instance.Beacon.Send(SetupBeacon.ClaimResult(ex));
                status.Foreground = P.Warn;
                status.Text = PairingHelp.ClaimFailureMessage(ex);
                status.Visibility = Visibility.Visible;
                _busy = false;
                pair.IsEnabled = true;
            }
        };
        column.Children.Add(pair);
    }

    /// <summary>
    /// Waits for the parent to approve this PC where the code came from.
    /// </summary>
    private void RenderWaiting(StackPanel column)
    {
        column.Children.Add(Ui.Ui.Title("Waiting for your approval", P));
        column.Children.Add(Ui.Ui.Sub(
            "This PC entered a pairing code. Approve it on the web site or in the Android app where you got the code.",
            P));

        var status = Ui.Ui.Caption(string.Empty, P, P.Warn);
        status.Margin = new Thickness(0, LabelGutter, 0, 0);
        column.Children.Add(status);

        var checkAgain = Ui.Ui.PrimaryButton("Check again");
        checkAgain.Margin = new Thickness(0, 20, 0, 0);
        // Shown only after a wait ends without a final decision or with an error.
        checkAgain.Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(checkAgain, "PairingCheckAgain");
        column.Children.Add(checkAgain);

        // One token per waiting screen, shared by the status request and the pause between checks,
        // so leaving the screen stops both.
        var leave = new CancellationTokenSource();
        var useOther = Ui.Ui.GhostButton("Use a different code", P);
        useOther.Margin = new Thickness(0, LabelGutter, 0, 0);
        AutomationProperties.SetAutomationId(useOther, "PairingUseAnotherCode");
        useOther.Click += (_, _) =>
        {
            // The pending wait then exits quietly through its OperationCanceledException handler;
            // _busy is cleared here because that wait's finally leaves it alone once cancelled.
            leave.Cancel();
            _busy = false;
            Render();
        };
        column.Children.Add(useOther);

        // A local function, so the first run and Check again share the captured token, status line
        // and button.
        async Task WaitForDecisionAsync()
        {
            if (_busy)
            {
                return;
            }

            _busy = true;
            checkAgain.Visibility = Visibility.Collapsed;
            status.Foreground = P.Ink;
            status.Text = "Waiting for parent approval on the web portal or mobile app...";

            try
            {
                // Both the check and the delay passed in observe leave.Token, so "Use a different
                // code" interrupts whichever one is running.
                var outcome = await PairingApprovalWait.RunAsync(
                    () => App.Instance.RemoteClient.CheckPairingAsync(Environment.MachineName, cancellationToken: leave.Token),
                    interval => Task.Delay(interval, leave.Token));
                App.Instance.Beacon.Send(SetupBeacon.WaitResult(outcome));

                switch (outcome)
                {
                    case PairingWaitOutcome.Approved:
                        Host.Advance();
                        break;
                    case PairingWaitOutcome.Rejected:
                    case PairingWaitOutcome.NotFound:
                        // The code is dead either way, so put the form back and say why in plain words rather than
                        // "still waiting". Type a new one to try again.
                        _busy = false;
                        // The form is rebuilt before ShowNotice, so the notice is added after the
                        // new form.
                        Render();
                        ShowNotice(outcome == PairingWaitOutcome.Rejected
                            ? "This PC was declined. To pair it, get a new code from the web site or the Android app."
                            : "That code expired. Get a new code from the web site or the Android app.");
                        break;
                    // Any other outcome is neither an approval nor a dead code, so the screen
                    // stays and offers Check again.
                    default:
                        status.Foreground = P.Warn;
                        status.Text = "Still waiting. Approve this PC where you got the code, then click Check again.";
                        checkAgain.Visibility = Visibility.Visible;
                        break;
                }
            }
            catch (OperationCanceledException) when (leave.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Any other failure shows its message and leaves Check again available for a
                // retry.
                status.Foreground = P.Warn;
                status.Text = ex.Message;
                checkAgain.Visibility = Visibility.Visible;
            }
            finally
            {
                // After cancellation the flag is left alone: the cancel handler already cleared
                // it, and a new claim from the rebuilt form may have set it again.
                if (!leave.IsCancellationRequested)
                {
                    _busy = false;
                }
            }
        }

        checkAgain.Click += async (_, _) => await WaitForDecisionAsync();
        // Not awaited, so RenderWaiting returns while the first check continues in the background.
        _ = WaitForDecisionAsync();
    }

    /// <summary>
    /// Shows a small notice at the foot of the current column, so the parent knows what happened and what to do next.
    /// </summary>
    private void ShowNotice(string text)
    {
        // The notice is appended only when Content is a StackPanel; otherwise nothing is shown.
        if (Content is StackPanel column)
        {
            var notice = Ui.Ui.Caption(text, P, P.Warn);
            notice.Margin = new Thickness(0, LabelGutter, 0, 0);
            column.Children.Add(notice);
        }
    }

    /// <summary>
    /// A machine that is already paired (or signed in but not yet enrolled) is done here: report that, and move on.
    /// </summary>
    private void RenderSignedIn(StackPanel column)
    {
        column.Children.Add(Ui.Ui.Title("You're signed in", P));
        // With no saved email, the subtitle falls back to a generic prompt.
        var email = KeeperRemoteClient.LoadSettings().ParentEmail;
        column.Children.Add(Ui.Ui.Sub(
            string.IsNullOrWhiteSpace(email) ? "Continue setting up this computer." : $"Signed in as {email}.",
            P));

        var status = Ui.Ui.Caption(string.Empty, P, P.Warn);
        status.Margin = new Thickness(0, LabelGutter, 0, 0);
        status.Visibility = Visibility.Collapsed;
        column.Children.Add(status);

        var next = Ui.Ui.PrimaryButton("Next");
        next.Click += async (_, _) =>
        {
            if (_busy)
            {
                return;
            }

            _busy = true;
            next.IsEnabled = false;
            try
            {
                // Advances only when a device id exists or enrollment succeeds; otherwise the
                // status line keeps the failure message.
                if (await EnsureDeviceEnrolledAsync(status))
                {
                    Host.Advance();
                }
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
                status.Visibility = Visibility.Visible;
            }
            finally
            {
                // Re-enabled in every case, so a failed enrollment can be retried with Next.
                _busy = false;
                next.IsEnabled = true;
            }
        };
        column.Children.Add(next);
    }

    /// <summary>
    /// A signed-in install whose device registration failed enrolls from its saved parent session when the parent
    /// clicks Next, instead of asking the parent to sign in a second time. Returns true once the device id exists.
    /// </summary>
    private async Task<bool> EnsureDeviceEnrolledAsync(TextBlock status)
    {
        // An existing device id means enrollment already happened, so no request is made.
        if (!string.IsNullOrWhiteSpace(CompanionConfiguration.GetRemoteDeviceId()))
        {
            return true;
        }

        status.Text = "Connecting this computer...";
        status.Visibility = Visibility.Visible;

        // Uses the saved parent session; an exception here is caught by the Next handler and shown
        // in the same status line.
        var enrollment = await App.Instance.RemoteClient.EnrollDeviceWithSessionAsync(Environment.MachineName);
        if (enrollment.Succeeded)
        {
            status.Text = string.Empty;
            status.Visibility = Visibility.Collapsed;
            return true;
        }

        // Returning false keeps the wizard on this step, with the message visible.
        status.Text = enrollment.Message;
        return false;
    }

    /// <summary>Each field row is owned here: a label and its input share one Grid row.</summary>
    private void AddField(Grid form, string label, FrameworkElement input)
    {
        var title = Ui.Ui.Label(label, P);
        // The right margin keeps the label off its input, and the bottom margin matches the
        // input's so both share the row spacing.
        title.Margin = new Thickness(0, 0, LabelGutter, RowGap);
        title.VerticalAlignment = VerticalAlignment.Center;
        title.HorizontalAlignment = HorizontalAlignment.Right;
        // Screen readers announce the input by this label's text.
        AutomationProperties.SetLabeledBy(input, title);

        input.HorizontalAlignment = HorizontalAlignment.Stretch;
        input.Margin = new Thickness(0, 0, 0, RowGap);

        // Label and input take the same new row index, so rows stack in the order fields are
        // added.
        var row = NextRow(form);
        Grid.SetColumn(title, 0);
        Grid.SetRow(title, row);
        Grid.SetColumn(input, 1);
        Grid.SetRow(input, row);

        form.Children.Add(title);
        form.Children.Add(input);
    }

    /// <summary>
    /// Places content in the input column of a new row, leaving the label column empty so the
    /// content lines up under the inputs.
    /// </summary>
    private static void AddInputColumnRow(Grid form, FrameworkElement content)
    {
        Grid.SetColumn(content, 1);
        Grid.SetRow(content, NextRow(form));
        form.Children.Add(content);
    }

    /// <summary>
    /// The "why pair this computer?" button opens a short dialog on what pairing does, before anyone starts typing.
    /// </summary>
    private Button WhyButton()
    {
        // A rounded, borderless button holding an icon and text; its padding is 10 on the left and
        // 12 on the right, taken from the shared constants.
        var button = new Button
        {
            Margin = new Thickness(0, 8, 0, 4),
            Padding = new Thickness(RowGap, 6, LabelGutter, 6),
            CornerRadius = new CornerRadius(16),
            Background = P.AccentSoft,
            BorderThickness = new Thickness(0),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new FontIcon { Glyph = "\uE946", FontSize = 18, Foreground = P.Accent },
                    new TextBlock
                    {
                        Text = "Why pair this computer?",
                        FontFamily = Ui.Ui.TextFont,
                        FontSize = 14,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = P.Accent,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            },
        };
        AutomationProperties.SetAutomationId(button, "PairingWhyButton");
        // The content is a panel rather than a string, so the accessible name is set explicitly.
        AutomationProperties.SetName(button, "Why pair this computer?");
        button.Click += async (_, _) => await ShowWhyAsync();
        return button;
    }

    private async Task ShowWhyAsync()
    {
        // The width is capped at 420 so the wrapped bullets keep the dialog narrow.
        var list = new StackPanel { Spacing = RowGap, MaxWidth = 420 };
        foreach (var point in PairingHelp.WhyPoints)
        {
            list.Children.Add(new TextBlock
            {
                Text = $"•  {point}",
                FontFamily = Ui.Ui.TextFont,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        var learnMore = HelpLink("Learn more at solletor.com/pairing", PairingHelp.WhyLearnMoreUri, "PairingWhyLearnMoreLink");
        // The -2 left margin offsets the link's 2-pixel padding so its text lines up with the
        // bullets.
        learnMore.Margin = new Thickness(-2, 4, 0, 0);
        list.Children.Add(learnMore);

        // The dialog is attached through this step's XamlRoot, and the await lasts until Got it
        // closes it.
        await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Why pair this computer?",
            Content = list,
            CloseButtonText = "Got it",
            DefaultButton = ContentDialogButton.Close,
        }.ShowAsync();
    }

    private static HyperlinkButton HelpLink(string text, Uri uri, string automationId, string beaconEvent = null)
    {
        var link = new HyperlinkButton
        {
            Content = text,
            NavigateUri = uri,
            FontFamily = Ui.Ui.TextFont,
            FontSize = 13,
            Padding = new Thickness(2),
        };
        AutomationProperties.SetAutomationId(link, automationId);
        // A beacon event is sent only when one is given; the link navigates to NavigateUri either
        // way.
        if (beaconEvent != null)
        {
            link.Click += (_, _) => App.Instance.Beacon.Send(beaconEvent);
        }

        return link;
    }

    /// <summary>
    /// Centered vertically so the plain text lines up with the hyperlink buttons beside it in the
    /// horizontal row.
    /// </summary>
    private static TextBlock SourcesText(string text) => new()
    {
        Text = text,
        FontFamily = Ui.Ui.TextFont,
        FontSize = 13,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Adds one Auto-height row and returns its index: on an empty grid the count becomes 1, so the
    /// first field gets row 0 and the next one row 1.
    /// </summary>
    private static int NextRow(Grid form)
    {
        form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        return form.RowDefinitions.Count - 1;
    }
}
