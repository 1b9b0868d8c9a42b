/*
 * Runs the setup wizard: it loads the saved setup state, chooses the step to show, and renders a
 * row of progress dots above the current step control, which calls back through the IWizardHost
 * methods to move on. On top of the linear Steps order, a handoff sub-step can replace the step
 * content to ask whose account this is, who the parent is, to sign in as the parent, or to welcome
 * the parent back. Linear moves store the step key and save state, while the sub-step Show methods
 * only re-render. Every move ends by rendering the dots and the step and sending a step-shown
 * beacon with CurrentStepKey.
 */
using System.Text.Json;
using SolleTor.Configuration.Abstractions;
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Core;
using SolleTor.Keeper.SimpleApp.Ui;
using SolleTor.Keeper.SimpleApp.Views.Steps;
using SolleTor.Keeper.Windows;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Controls;
using static SolleTor.Keeper.SimpleApp.Ui.Ui;

namespace SolleTor.Keeper.SimpleApp.Views;

public sealed class WizardPage : Page, IWizardHost
{
    /// <summary>
    /// Any value other than None replaces the normal step content, whatever _step holds.
    /// </summary>
    private enum HandoffSubStep
    {
        None,
        WhoseAccount,
        WhosParent,
        SignInAsParent,
        WelcomeBack,
    }

    private static readonly IReadOnlyList<string> Steps = KeeperSetupWizardSteps.Order;
    private static readonly int StepCount = Steps.Count;
    /// <summary>
    /// Keeper devices jump to this index after a parent confirms themselves or is welcomed back.
    /// </summary>
    private static readonly int AdminsStepIndex = Steps.ToList().IndexOf("admins");
    private readonly bool _resumeAsParent;

    private KeeperSetupState _state = new();
    private int _step;
    private HandoffSubStep _subStep = HandoffSubStep.None;
    /// <summary>
    /// Guards Build, because Loaded can fire again when the page re-enters the visual tree and
    /// would otherwise add the children a second time.
    /// </summary>
    private bool _built;

    private readonly StackPanel _column = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        MaxWidth = 640,
        Padding = new Thickness(24, 20, 24, 48),
    };

    private readonly ContentControl _dotsHost = new();
    /// <summary>
    /// The theme transition slides each new step in from 60 pixels to the side whenever Content is
    /// replaced.
    /// </summary>
    private readonly ContentControl _stepHost = new()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch,
        ContentTransitions = new TransitionCollection { new ContentThemeTransition { HorizontalOffset = 60 } },
    };

    public WizardPage(bool resumeAsParent = false)
    {
        _resumeAsParent = resumeAsParent;
        Background = Ui.Ui.Transparent;
        Loaded += (_, _) => Build();
        ActualThemeChanged += (_, _) =>
        {
            // Theme changes before the first Build are ignored, because Palette and the hosts'
            // content do not exist yet.
            if (_built)
            {
                Palette = Palette.For(this);
                RenderChrome();
                RenderStep();
            }
        };
    }

    public KeeperSetupState State => _state;
    public Palette Palette { get; private set; } = null!;

    /// <summary>
    /// True when the page was created for a parent resume, or when the saved handoff is active for
    /// the current Windows user's SID.
    /// </summary>
    public bool IsResumedAsParent =>
        _resumeAsParent
        || KeeperParentHandoffLogic.IsHandoffActiveForParent(
            _state.ParentHandoff,
            WindowsElevationHelper.GetCurrentUser().Sid);

    /// <summary>
    /// Handoff sub-steps take precedence over the linear step key. This is the value reported in
    /// each step-shown beacon.
    /// </summary>
    public string CurrentStepKey => _subStep switch
    {
        HandoffSubStep.WhoseAccount => "whose-account",
        HandoffSubStep.WhosParent => "whos-parent",
        HandoffSubStep.SignInAsParent => "sign-in-parent",
        HandoffSubStep.WelcomeBack => "welcome-back",
        _ => Steps[_step],
    };

    public void SaveState() => App.Instance.StateStore.Save(_state);
    public void ReloadState() => _state = App.Instance.StateStore.Load();
    public void Advance() => GoToStep(_step + 1);
    public void GoBack() => GoToStep(_step - 1);

    public void GoToStep(int index)
    {
        // Clamping keeps Advance on the last step and GoBack on the first inside range, so they
        // re-render that same step. Clearing the sub-step and storing the key means a restart
        // resumes here.
        _step = Math.Clamp(index, 0, StepCount - 1);
        _subStep = HandoffSubStep.None;
        _state.WizardStep = Steps[_step];
        SaveState();
        RenderChrome();
        RenderStep();
        App.Instance.Beacon.Send(SetupBeacon.StepShown(CurrentStepKey));
    }

    public void ConfirmSelfAsParent(string currentUserSid)
    {
        _state.ConfirmedSelfAdminSid = currentUserSid;
        // A device counts as a keeper device when a parent remote session exists or a remote
        // device ID is configured. Such devices skip ahead to admins, while others start again at
        // step 0.
        var isKeeperDevice = App.Instance.RemoteClient.HasParentSession
            || !string.IsNullOrWhiteSpace(CompanionConfiguration.GetRemoteDeviceId());
        _step = isKeeperDevice ? AdminsStepIndex : 0;
        _subStep = HandoffSubStep.None;
        _state.WizardStep = Steps[_step];
        SaveState();
        RenderChrome();
        RenderStep();
        App.Instance.Beacon.Send(SetupBeacon.StepShown(CurrentStepKey));
    }

    public void ShowWhoseAccount()
    {
        // None of the sub-step Show methods save state or WizardStep, so a restart resumes from
        // the last saved linear step.
        _step = 0;
        _subStep = HandoffSubStep.WhoseAccount;
        RenderChrome();
        RenderStep();
        App.Instance.Beacon.Send(SetupBeacon.StepShown(CurrentStepKey));
    }

    public void ShowWhosParent()
    {
        _step = 0;
        _subStep = HandoffSubStep.WhosParent;
        RenderChrome();
        RenderStep();
        App.Instance.Beacon.Send(SetupBeacon.StepShown(CurrentStepKey));
    }

    public void ShowSignInAsParent()
    {
        _step = 0;
        _subStep = HandoffSubStep.SignInAsParent;
        RenderChrome();
        RenderStep();
        App.Instance.Beacon.Send(SetupBeacon.StepShown(CurrentStepKey));
    }

    public void ContinueFromWelcomeBack()
    {
        var isKeeperDevice = App.Instance.RemoteClient.HasParentSession
            || !string.IsNullOrWhiteSpace(CompanionConfiguration.GetRemoteDeviceId());
        _step = isKeeperDevice ? AdminsStepIndex : 0;
        _subStep = HandoffSubStep.None;
        _state.WizardStep = Steps[_step];
        SaveState();
        RenderChrome();
        RenderStep();
        App.Instance.Beacon.Send(SetupBeacon.StepShown(CurrentStepKey));
    }

    public void FinishToHome()
    {
        // Sends every event SetupBeacon.Finished produces for the final state before replacing the
        // root with HomePage.
        foreach (var evt in SetupBeacon.Finished(_state))
            App.Instance.Beacon.Send(evt);

        App.NavigateRoot(new HomePage());
    }

    private void Build()
    {
        if (_built)
            return;

        _built = true;
        Palette = Palette.For(this);

        // Replaces the empty state created with the field, so step choices below read what was
        // last saved.
        _state = App.Instance.StateStore.Load();

        var isKeeperDevice = App.Instance.RemoteClient.HasParentSession
            || !string.IsNullOrWhiteSpace(CompanionConfiguration.GetRemoteDeviceId());
        var currentSid = WindowsElevationHelper.GetCurrentUser().Sid;
        var needsParentWelcomeBack = KeeperParentHandoffLogic.IsResumedSelfPromotion(
            _state,
            currentSid,
            isKeeperDevice);

        if (_resumeAsParent || needsParentWelcomeBack)
        {
            // On a parent resume the welcome-back sub-step is shown over admins on keeper devices,
            // or over step 0 otherwise. This is saved right away.
            _step = isKeeperDevice ? AdminsStepIndex : 0;
            _subStep = HandoffSubStep.WelcomeBack;
            _state.WizardStep = Steps[_step];
            SaveState();
        }
        else
        {
            _step = KeeperSetupWizardSteps.ResolveIndex(_state);
            // Non-keeper devices always begin at the first step, even if the saved state points
            // further on.
            if (_step > 0 && !isKeeperDevice)
                _step = 0;

            // The whose-account question is only asked on the first step.
            _subStep = _step == 0 && ShouldAskWhoseAccount() ? HandoffSubStep.WhoseAccount : HandoffSubStep.None;
        }

        _column.Children.Add(_dotsHost);
        _column.Children.Add(_stepHost);

        Content = new ScrollViewer
        {
            HorizontalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _column,
        };

        RenderChrome();
        RenderStep();
        App.Instance.Beacon.Send(SetupBeacon.StepShown(CurrentStepKey));
    }

    private bool ShouldAskWhoseAccount()
    {
        // There is no need to ask when a parent is resuming or setup has already completed.
        if (IsResumedAsParent || _state.CompletedAtUtc.HasValue)
            return false;

        var currentSid = WindowsElevationHelper.GetCurrentUser().Sid;
        // The question is asked when the SID is blank or differs from the confirmed self-admin
        // SID. The comparison ignores case.
        return string.IsNullOrWhiteSpace(currentSid)
            || !string.Equals(_state.ConfirmedSelfAdminSid, currentSid, StringComparison.OrdinalIgnoreCase);
    }

    private void RenderChrome()
    {
        // The dots stay visible for the whose-account question but are hidden for the later
        // handoff screens, which are not part of the linear progress.
        _dotsHost.Content = _subStep is HandoffSubStep.WhosParent
            or HandoffSubStep.SignInAsParent
            or HandoffSubStep.WelcomeBack
                ? null
                : Ui.Ui.Dots(StepCount, _step, Palette);
    }

    /// <summary>
    /// A new step control is built on every render, so anything that must survive a re-render has
    /// to live in State.
    /// </summary>
    private void RenderStep() => _stepHost.Content = BuildStep(_step);

    /// <summary>
    /// Sub-steps are checked first. Any step key not listed falls through to DoneStep.
    /// </summary>
    private UIElement BuildStep(int index) => _subStep is not HandoffSubStep.None
        ? _subStep switch
        {
            HandoffSubStep.WhoseAccount => new WhoseAccountStep(this),
            HandoffSubStep.WhosParent => new WhosParentStep(this),
            HandoffSubStep.SignInAsParent => new SignInAsParentStep(this),
            HandoffSubStep.WelcomeBack => new WelcomeBackStep(this),
            _ => new AdminsStep(this),
        }
        : Steps[index] switch
        {
            "welcome" => new WelcomeStep(this),
            "admins" => new AdminsStep(this),
            "kids" => new KidsStep(this),
            "web-monitoring" => new WebMonitoringStep(this),
            "timezone" => new TimezoneStep(this),
            "level" => new LevelStep(this),
            _ => new DoneStep(this),
        };
}
