using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SolleTor.Keeper.EM.Core;
using SolleTor.Keeper.EM.Services;
using SolleTor.UI;

namespace SolleTor.Keeper.EM.Views;

/// <summary>
/// The always-on-top popup that carries an alert when the toast cannot. One window is reused:
/// each alert replaces what it shows and restarts its timer, and it hides when the timer runs
/// out or the child presses OK.
/// </summary>
public sealed class AlertPopupWindow : Window
{
    private readonly TextBlock _titleText = new() { FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _messageText = new() { TextWrapping = TextWrapping.Wrap };
    private readonly DispatcherQueueTimer _hideTimer;
    private bool _closed;

    public AlertPopupWindow()
    {
        Title = "SolleTor";
        var okButton = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right };
        okButton.Click += (_, _) => Hide();
        Content = new StackPanel
        {
            Padding = new Thickness(24),
            Spacing = 12,
            Children = { _titleText, _messageText, okButton }
        };

        _hideTimer = DispatcherQueue.CreateTimer();
        _hideTimer.IsRepeating = false;
        _hideTimer.Tick += (_, _) => Hide();
        Closed += (_, _) =>
        {
            _closed = true;
            _hideTimer.Stop();
        };

        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsAlwaysOnTop = true;
            presenter.IsMaximizable = false;
        }

        WindowPlacement.Apply(this, 440, 220, 360, 180);
    }

    /// <summary>
    /// Shows the alert for <paramref name="duration"/> and writes its alert_popup_* row with
    /// <paramref name="joinKeys"/>. The outcome says whether it reached the screen.
    /// </summary>
    public PopupOutcome ShowAlert(
        string title,
        string message,
        TimeSpan duration,
        bool isError,
        IReadOnlyDictionary<string, object?>? joinKeys)
    {
        var outcome = PopupOutcome.WindowClosed;
        if (!_closed)
        {
            _titleText.Text = title;
            if (isError)
            {
                _titleText.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 232, 76, 61));
            }
            else
            {
                _titleText.ClearValue(TextBlock.ForegroundProperty);
            }

            _messageText.Text = message;
            AppWindow.Show();
            Activate();
            _hideTimer.Stop();
            _hideTimer.Interval = duration;
            _hideTimer.Start();
            outcome = WindowVisibility.IsVisible(this) ? PopupOutcome.Shown : PopupOutcome.NotVisible;
        }

        var (name, payload) = SurfaceWitness.Popup(outcome, title, message, isError, joinKeys ?? new Dictionary<string, object?>());
        EmTransactionLog.Write(name, EmTransactionLog.KindUi, payload);
        return outcome;
    }

    private void Hide()
    {
        _hideTimer.Stop();
        if (!_closed)
        {
            AppWindow.Hide();
        }
    }
}
