/*
 * The final wizard screen shows a success badge and heading, adds a note when child profiles are
 * still waiting to sync, lists sign-in instructions for each child given a new Windows account,
 * and offers a button that leaves the wizard for the home page. The pending-sync flag comes from
 * state freshly loaded from the store. The child list comes from the host's in-memory state.
 */
using SolleTor.Keeper.SimpleApp.Ui;
using SolleTor.Keeper.SimpleApp.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SolleTor.Keeper.SimpleApp.Views.Steps;

/// <summary>Last step: confirm supervision is on, and name what child sign-in looks like (which only differs for a newly created account).</summary>
public sealed class DoneStep : StepBase
{
    public DoneStep(IWizardHost host) : base(host)
    {
        Render();
    }

    private void Render()
    {
        var column = Column();

        var badge = new Border
        {
            Width = 74,
            Height = 74,
            CornerRadius = new CornerRadius(37),
            Background = P.OkSoft,
            Child = Ui.Icons.ShieldCheck(P.Ok, 38),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 20, 0, 22)
        };
        column.Children.Add(badge);
        column.Children.Add(Ui.Ui.Title("Supervision is on", P));
        column.Children.Add(Ui.Ui.Sub("Set screen-time limits in the SolleTor app on your phone.", P));

        // The state is loaded from the store rather than read from `Host.State`, so the flag
        // reflects whatever was last saved there.
        var setupState = App.Instance.StateStore.Load();
        if (setupState.PendingChildSync)
        {
            var waiting = Ui.Ui.Caption("Your kids' profiles will finish connecting when this computer is back online.", P);
            waiting.HorizontalAlignment = HorizontalAlignment.Center;
            waiting.Margin = new Thickness(0, 10, 0, 0);
            column.Children.Add(waiting);
        }

        // Only children marked for a new account that also have a non-blank user name get a line.
        // When there are none, the whole section is left out.
        var newAccounts = Host.State.Children.Where(child => child.CreateNewWindowsAccount && !string.IsNullOrWhiteSpace(child.WindowsUserName)).ToList();
        if (newAccounts.Count > 0)
        {
            var howSignIn = new StackPanel { Spacing = 8, Margin = new Thickness(0, 22, 0, 0) };
            foreach (var child in newAccounts)
            {
                var line = new TextBlock
                {
                    Text = $"Have {child.Nickname} sign in with the new '{child.WindowsUserName}' account.",
                    FontFamily = Ui.Ui.TextFont,
                    FontSize = 14,
                    Foreground = P.Ink,
                    TextWrapping = TextWrapping.Wrap
                };
                howSignIn.Children.Add(Ui.Ui.Card(line, P, 16));
            }
            column.Children.Add(howSignIn);
        }

        var done = Ui.Ui.PrimaryButton("Go to SolleTor Keeper");
        // This replaces the app's root content with a new `HomePage`, ending the wizard.
        done.Click += (_, _) => Host.FinishToHome();
        column.Children.Add(done);
    }
}
