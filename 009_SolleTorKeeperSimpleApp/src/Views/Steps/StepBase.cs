/*
 * Base for code-built wizard steps: it keeps the host and the host's palette and gives derived
 * steps helpers that replace the control's content and add a back button wired to the host.
 */
using SolleTor.Keeper.SimpleApp.Ui;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using static SolleTor.Keeper.SimpleApp.Ui.Ui;

namespace SolleTor.Keeper.SimpleApp.Views.Steps;

/// <summary>Base for the wizard's step content, built in code.</summary>
public abstract class StepBase : UserControl
{
    protected StepBase(IWizardHost host)
    {
        Host = host;
        P = host.Palette;
        HorizontalAlignment = HorizontalAlignment.Stretch;
    }

    protected IWizardHost Host { get; }
    protected Palette P { get; }

    protected StackPanel Column()
    {
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        // Setting Content here means every call throws away the current view; derived steps call
        // it first in each render and then fill the returned panel.
        Content = panel;
        return panel;
    }

    protected UIElement BackRow()
    {
        var back = GhostButton("← Back", P);
        back.HorizontalAlignment = HorizontalAlignment.Left;
        // The click goes straight to Host.GoBack; what step that leads to is left to the host.
        back.Click += (_, _) => Host.GoBack();
        var row = new Grid { Margin = new Thickness(0, 18, 0, 0) };
        row.Children.Add(back);
        return row;
    }
}
