/*
 * A page that hosts the setup wizard and acts as its `IWizardHost`: steps read and change `State`,
 * call `SaveState`, and move with `Advance`, `GoBack` or `GoToStep`. On the first `Loaded` event,
 * `Build` loads saved state and resumes at the saved step index, clamped to range. It places a
 * fixed row of dots above a content host that animates step changes. Every move clamps the index,
 * stores it in state, saves, and rebuilds both the dots and the step. A theme change rebuilds them
 * with a new palette. Each render creates a fresh step instance, so steps rebuild from `State`
 * every time.
 */
using SolleTor.Keeper.SimpleApp.Ui;
using SolleTor.Keeper.SimpleApp.Views;
using SolleTor.Keeper.SimpleApp.Views.Steps;
using SolleTor.Keeper.Windows;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;

namespace SolleTor.Keeper.SimpleApp.Views;

public sealed class WizardPage : Page, IWizardHost
{
    /// <summary>
    /// This must match `BuildStep`, which covers indices 0 to 5; any index from 5 upward gives
    /// `DoneStep`.
    /// </summary>
    private const int StepCount = 6; // WelcomeStep .. DoneStep
    private KeeperSetupState _state = new();
    private int _step;
    /// <summary>
    /// This stops `Build` from running twice if `Loaded` fires again, and makes theme changes
    /// before the first build do nothing.
    /// </summary>
    private bool _built;

    private readonly StackPanel _column;
    private readonly ContentControl _dotsHost;
    private readonly ContentControl _stepHost;

    public WizardPage()
    {
        _column = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 640, Padding = new Thickness(24, 20, 24, 48) };
        _dotsHost = new ContentControl();
        _stepHost = new ContentControl { HorizontalAlignment = HorizontalAlignment.Stretch, ContentTransitions = new TransitionCollection { new ContentThemeTransition { HorizontalOffset = 60 } } };
        Background = Ui.Ui.Transparent;
        Loaded += (_, _) => Build();
        ActualThemeChanged += (_, _) =>
        {
            if (_built)
            {
                // The palette is refreshed before re-rendering because the dots and steps read it
                // while building.
                Palette = Palette.For(this);
                RenderChrome();
                RenderStep();
            }
        };
    }

    public KeeperSetupState State => _state;
    public Palette Palette { get; private set; }

    public void SaveState() => App.Instance.StateStore.Save(_state);
    /// <summary>
    /// This replaces the state object, so anything holding the old `State` reference keeps the
    /// stale copy.
    /// </summary>
    public void ReloadState() => _state = App.Instance.StateStore.Load();

    public void Advance() => GoToStep(_step + 1);
    public void GoBack() => GoToStep(_step - 1);
    public void GoToStep(int index)
    {
        // The index is clamped: `GoBack` on step 0 stays at 0, and `Advance` on step 5 stays on
        // `DoneStep`.
        _step = Math.Clamp(index, 0, StepCount - 1);
        // The index is saved before rendering, so a restart resumes at this step.
        _state.WizardStepIndex = _step;
        SaveState();
        RenderChrome();
        RenderStep();
    }

    public void FinishToHome() => App.NavigateRoot(new HomePage());

    private void Build()
    {
        if (_built) return;
        _built = true;
        Palette = Palette.For(this);
        _state = App.Instance.StateStore.Load();
        _step = Math.Clamp(_state.WizardStepIndex, 0, StepCount - 1);
        // A saved step above 0 is discarded when there is neither a parent session nor a remote
        // device id.
        if (_step > 0 && !App.Instance.RemoteClient.HasParentSession && string.IsNullOrWhiteSpace(CompanionConfiguration.GetRemoteDeviceId()))
            _step = 0; // nothing persisted to resume with — start from the top

        // The dots stay pinned; only the step card animates sideways.
        _column.Children.Add(_dotsHost);
        _column.Children.Add(_stepHost);
        Content = new ScrollViewer { HorizontalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _column };

        RenderChrome();
        RenderStep();
    }

    private void RenderChrome()
    {
        _dotsHost.Content = Ui.Ui.Dots(StepCount, _step, Palette);
    }

    private void RenderStep()
    {
        // A new step is built each time, so step constructors run again; `AdminsStep`, for
        // example, saves state again on creation.
        _stepHost.Content = BuildStep(_step);
    }

    private UIElement BuildStep(int index) => index switch
    {
        0 => new WelcomeStep(this),
        1 => new AdminsStep(this),
        2 => new KidsStep(this),
        3 => new TimezoneStep(this),
        4 => new LevelStep(this),
        _ => new DoneStep(this)
    };
}
