using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SolleTor.Keeper.SimpleApp.Views.Steps;

using SolleTor.Keeper.SimpleApp.Ui;

/// <summary>
/// Plain UserControls, swapped into the shell's content area. Each lays itself out with the
/// same Ui factories as the shell chrome and stretches across the available width.
/// </summary>
public abstract class StepBase : UserControl
{
    protected StepBase(IWizardHost host)
    {
        // Set before any derived constructor runs, so subclasses can use Host and P while they
        // render from their own constructors.
        Host = host;
        P = host.Palette;
        HorizontalAlignment = HorizontalAlignment.Stretch;
    }

    protected IWizardHost Host { get; }
    protected Palette P { get; }

    /// <summary>A vertical stack, set as this control's content and returned for filling.</summary>
    protected StackPanel Column()
    {
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        // Each call replaces the control's whole content, so calling it again throws away whatever
        // was shown before.
        Content = stack;
        return stack;
    }

    /// <summary>A quiet "← Back" control, left-aligned under a card's content.</summary>
    protected UIElement BackRow()
    {
        var back = Ui.GhostButton("← Back", P);
        back.Click += (_, _) => Host.GoBack();
        var grid = new Grid { Margin = new Thickness(0, 18, 0, 0) };
        // Left-aligned so it sits on the step's left edge.
        back.HorizontalAlignment = HorizontalAlignment.Left;
        grid.Children.Add(back);
        return grid;
    }
}
