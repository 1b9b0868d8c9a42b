using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SolleTor.UI;

namespace SolleTor.Keeper.EM.Views;

/// <summary>
/// The always-on-top countdown shown while a device lock is pending, with the one button that
/// asks a grown-up for more time.
/// </summary>
public sealed class GraceDialogWindow : Window
{
    private readonly TextBlock _countdownText = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _statusText = new() { TextWrapping = TextWrapping.Wrap, Opacity = 0.7, Visibility = Visibility.Collapsed };
    private readonly Button _requestButton = new() { Content = "Request more time", HorizontalAlignment = HorizontalAlignment.Right };

    public event Action? RequestMoreTimeClicked;

    public GraceDialogWindow()
    {
        Title = "SolleTor";
        _requestButton.Click += (_, _) => RequestMoreTimeClicked?.Invoke();
        Content = new StackPanel
        {
            Padding = new Thickness(24),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = "Device time is almost up", FontSize = 20, FontWeight = FontWeights.SemiBold },
                _countdownText,
                _requestButton,
                _statusText
            }
        };

        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsAlwaysOnTop = true;
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = false;
        }

        WindowPlacement.Apply(this, 480, 260, 400, 220);
    }

    public void UpdateCountdown(string text) => _countdownText.Text = text;

    public void SetRequestEnabled(bool enabled) => _requestButton.IsEnabled = enabled;

    public void SetStatus(string text)
    {
        _statusText.Text = text;
        _statusText.Visibility = Visibility.Visible;
    }
}
