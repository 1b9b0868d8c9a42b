/*
 * First wizard step: it either pairs this PC with a parent account by code or, when a parent
 * session or stored remote device id already exists, shows a signed-in view that makes sure the
 * device is enrolled. Render picks the branch once, at construction. In the pairing branch the
 * button validates the code, claims it, polls the pairing status every two seconds, and advances
 * the host on approval. The shared _busy flag keeps either button's async work from running twice.
 * Helper methods build the labelled grid rows, the help links and the explanatory dialog.
 */
using SolleTor.Keeper.SimpleApp;
using SolleTor.Keeper.SimpleApp.Ui;
using SolleTor.Keeper.Windows;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolleTor.Keeper.SimpleApp.Views.Steps
{
    public sealed class WelcomeStep : StepBase
    {
        /// <summary>
        /// Spacing between a label and its input, also reused as the status caption's top margin
        /// and the right padding of the why-button.
        /// </summary>
        const double LabelGutter = 12;
        const double RowGap = 10;
        /// <summary>
        /// Set while a click handler awaits network work, so further clicks return at once. Each
        /// handler resets it in finally, whatever the outcome.
        /// </summary>
        bool _busy;

        /// <summary>
        /// The UI is built once here. A later change in session or device state doesn't re-render
        /// the step.
        /// </summary>
        public WelcomeStep(IWizardHost host) : base(host) => Render();

        void Render()
        {
            StackPanel column = Column();
            // Either an existing parent session or a stored remote device id counts as already
            // signed in, which skips the pairing form.
            if (App.Instance.RemoteClient.HasParentSession ||
                !string.IsNullOrWhiteSpace(CompanionConfiguration.GetRemoteDeviceId()))
            {
                RenderSignedIn(column);
                return;
            }

            column.Children.Add(Ui.Ui.Title("Pair with SolleTor", P));
            column.Children.Add(WhyButton());
            column.Children.Add(Ui.Ui.Sub("Type the 6-digit pairing code.", P));

            StackPanel sources = new() { Orientation = Orientation.Vertical, Spacing = 6, Margin = new Thickness(0, 6, 0, 0) };
            sources.Children.Add(SourcesText("Get a code from:"));
            sources.Children.Add(HelpLink("Web site", PairingHelp.WebUri, "PairingGetCodeWebLink"));
            sources.Children.Add(SourcesText("or"));
            sources.Children.Add(HelpLink("Android app", PairingHelp.AppUri, "PairingGetAppLink"));
            column.Children.Add(sources);

            Grid form = new() { Margin = new Thickness(0, 24, 0, 0) };
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            column.Children.Add(form);

            TextBox pairingCode = Ui.Ui.Input("###-###");
            // Seven characters leave room for six digits plus one dash in the ###-### form. The
            // click handler strips dashes before validating.
            pairingCode.MaxLength = 7;
            AddField(form, "Pairing code", pairingCode);

            TextBlock status = Ui.Ui.Caption(string.Empty, P, P.Warn);
            status.Margin = new Thickness(0, LabelGutter, 0, 0);
            status.Visibility = Visibility.Collapsed;
            column.Children.Add(status);

            Button primary = Ui.Ui.PrimaryButton("Pair PC");
            primary.Margin = new Thickness(0, 20, 0, 0);
            primary.Click += async (_, _) =>
            {
                if (_busy) return;
                // Example: " 123-456 " trims and loses its dash to give "123456", which passes.
                // "12a456" fails the digit check, and "12345" fails the length check.
                string code = (pairingCode.Text ?? string.Empty).Trim().Replace("-", "");
                if (code.Length != 6 || !System.Linq.Enumerable.All(code, char.IsDigit))
                {
                    status.Text = "Enter a 6-digit numeric pairing code.";
                    status.Visibility = Visibility.Visible;
                    return;
                }

                // The button is disabled before the first await. The finally block re-enables it
                // on every exit path, including the early returns inside the try.
                _busy = true;
                primary.IsEnabled = false;
                // The neutral waiting text switches the caption to the Ink colour. Every failure
                // path below sets Warn again.
                status.Text = "Waiting for parent approval on the web portal or mobile app...";
                status.Foreground = P.Ink;
                status.Visibility = Visibility.Visible;
                try
                {
                    // The claim yields the ClaimToken that every poll sends. A failure from the
                    // claim or from any poll is caught below and turned into a message by
                    // PairingHelp.
                    KeeperRemotePairClaimResult claim = await App.Instance.RemoteClient.ClaimPairingAsync(
                        code, Environment.MachineName, cancellationToken: default);

                    bool approved = false;
                    // Up to 150 polls with a 2000 ms delay before each one: at least 300 seconds
                    // (five minutes) plus request time before the timeout message. The first
                    // status check comes two seconds after the claim.
                    for (int i = 0; i < 150; i++)
                    {
                        await Task.Delay(2000);
                        KeeperRemotePairStatusResult poll = await App.Instance.RemoteClient.PollPairingStatusAsync(
                            claim.ClaimToken, Environment.MachineName, cancellationToken: default);
                        if (poll.IsApproved)
                        {
                            approved = true;
                            break;
                        }
                        // An expired code stops polling at once. The return still passes through
                        // finally, so the button comes back for a new code.
                        if (poll.IsExpired)
                        {
                            status.Foreground = P.Warn;
                            status.Text = "Pairing code expired. Please generate a new code.";
                            return;
                        }
                    }

                    if (approved)
                    {
                        Host.Advance();
                        return;
                    }

                    // Reached only when all 150 polls reported neither approval nor expiry.
                    status.Foreground = P.Warn;
                    status.Text = "Pairing timed out. Please try again.";
                }
                catch (Exception exc)
                {
                    status.Foreground = P.Warn;
                    status.Text = PairingHelp.ClaimFailureMessage(exc);
                    status.Visibility = Visibility.Visible;
                }
                finally
                {
                    _busy = false;
                    primary.IsEnabled = true;
                }
            };
            column.Children.Add(primary);
        }

        void RenderSignedIn(StackPanel column)
        {
            column.Children.Add(Ui.Ui.Title("You're signed in", P));
            // A blank or missing parent email falls back to the generic subtitle.
            string email = KeeperRemoteClient.LoadSettings().ParentEmail;
            column.Children.Add(Ui.Ui.Sub(
                string.IsNullOrWhiteSpace(email)
                    ? "Continue setting up this computer."
                    : "Signed in as " + email + ".", P));

            TextBlock status = Ui.Ui.Caption(string.Empty, P, P.Warn);
            status.Margin = new Thickness(0, LabelGutter, 0, 0);
            status.Visibility = Visibility.Collapsed;
            column.Children.Add(status);

            Button next = Ui.Ui.PrimaryButton("Next");
            // Advances only when the device is already enrolled or enrollment succeeds now. An
            // exception's raw message is shown in the caption.
            next.Click += async (_, _) =>
            {
                if (_busy) return;
                _busy = true;
                next.IsEnabled = false;
                try
                {
                    if (await EnsureDeviceEnrolledAsync(status))
                        Host.Advance();
                }
                catch (Exception exc)
                {
                    status.Text = exc.Message;
                    status.Visibility = Visibility.Visible;
                }
                finally
                {
                    _busy = false;
                    next.IsEnabled = true;
                }
            };
            column.Children.Add(next);
        }

        /// <summary>
        /// Returns true with no network call when a device id is already stored. Otherwise it
        /// enrolls under the current session using the machine name. On failure it leaves the
        /// caption visible with the result's message and returns false, so the caller stays on this
        /// step.
        /// </summary>
        async Task<bool> EnsureDeviceEnrolledAsync(TextBlock status)
        {
            if (!string.IsNullOrWhiteSpace(CompanionConfiguration.GetRemoteDeviceId()))
                return true;

            status.Text = "Connecting this computer...";
            status.Visibility = Visibility.Visible;
            KeeperRemoteEnrollmentResult result =
                await App.Instance.RemoteClient.EnrollDeviceWithSessionAsync(
                    Environment.MachineName, CancellationToken.None);
            if (result.Succeeded)
            {
                status.Text = string.Empty;
                status.Visibility = Visibility.Collapsed;
                return true;
            }

            status.Text = result.Message;
            return false;
        }

        /// <summary>
        /// Each call appends one Auto-height row: the label is right-aligned in column 0 and the
        /// input stretches across column 1. SetLabeledBy lets screen readers announce the label as
        /// the input's name.
        /// </summary>
        void AddField(Grid form, string label, FrameworkElement input)
        {
            TextBlock caption = Ui.Ui.Label(label, P);
            caption.Margin = new Thickness(0, 0, LabelGutter, RowGap);
            caption.VerticalAlignment = VerticalAlignment.Center;
            caption.HorizontalAlignment = HorizontalAlignment.Right;
            AutomationProperties.SetLabeledBy(input, caption);

            input.HorizontalAlignment = HorizontalAlignment.Stretch;
            input.Margin = new Thickness(0, 0, 0, RowGap);

            int row = NextRow(form);
            Grid.SetColumn(caption, 0);
            Grid.SetRow(caption, row);
            Grid.SetColumn(input, 1);
            Grid.SetRow(input, row);

            form.Children.Add(caption);
            form.Children.Add(input);
        }

        /// <summary>
        /// Puts content under the input column in a new row with no label, so it lines up with the
        /// fields above.
        /// </summary>
        static void AddInputColumnRow(Grid form, FrameworkElement content)
        {
            Grid.SetColumn(content, 1);
            Grid.SetRow(content, NextRow(form));
            form.Children.Add(content);
        }

        /// <summary>
        /// Builds a rounded pill with an icon and text in the accent colour on the soft accent
        /// background. Clicking it opens the explanation dialog.
        /// </summary>
        Button WhyButton()
        {
            Button button = new()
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
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    }
                }
            };
            AutomationProperties.SetAutomationId(button, "PairingWhyButton");
            AutomationProperties.SetName(button, "Why pair this computer?");
            // The async lambda awaits the dialog so it doesn't return until the dialog closes.
            button.Click += async (_, _) => await ShowWhyAsync();
            return button;
        }

        async Task ShowWhyAsync()
        {
            // One wrapping bullet line per WhyPoints entry, capped at 420 wide so the dialog stays
            // narrow.
            StackPanel body = new() { Spacing = RowGap, MaxWidth = 420 };
            foreach (string point in PairingHelp.WhyPoints)
            {
                body.Children.Add(new TextBlock
                {
                    Text = "•  " + point,
                    FontFamily = Ui.Ui.TextFont,
                    FontSize = 14,
                    TextWrapping = TextWrapping.Wrap
                });
            }

            HyperlinkButton learnMore = HelpLink("Learn more at solletor.com/pairing", PairingHelp.WhyLearnMoreUri,
                "PairingWhyLearnMoreLink");
            // The negative left margin offsets HelpLink's 2-pixel padding so the link text lines
            // up with the bullets.
            learnMore.Margin = new Thickness(-2, 4, 0, 0);
            body.Children.Add(learnMore);

            // XamlRoot ties the dialog to this step's window. ContentDialog in WinUI 3 needs it
            // set before ShowAsync.
            ContentDialog dlg = new()
            {
                XamlRoot = XamlRoot,
                Title = "Why pair this computer?",
                Content = body,
                CloseButtonText = "Got it",
                DefaultButton = ContentDialogButton.Close
            };
            await dlg.ShowAsync();
        }

        /// <summary>
        /// Setting NavigateUri makes the button open the URI itself, with no click handler. The
        /// automation id gives UI tools a stable handle for each link.
        /// </summary>
        static HyperlinkButton HelpLink(string text, Uri uri, string automationId)
        {
            HyperlinkButton link = new()
            {
                Content = text,
                NavigateUri = uri,
                FontFamily = Ui.Ui.TextFont,
                FontSize = 13,
                Padding = new Thickness(2)
            };
            AutomationProperties.SetAutomationId(link, automationId);
            return link;
        }

        static TextBlock SourcesText(string text) => new()
        {
            Text = text,
            FontFamily = Ui.Ui.TextFont,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };

        /// <summary>
        /// Appends an Auto-height row and returns its zero-based index. On an empty grid the first
        /// call returns 0 and the next returns 1.
        /// </summary>
        static int NextRow(Grid form)
        {
            form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            return form.RowDefinitions.Count - 1;
        }
    }
}
