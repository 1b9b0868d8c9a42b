/*
 * Builds WinUI controls with one shared look, so views can assemble screens without repeating
 * font, size, corner and spacing settings. Each factory returns a new control on every call, which
 * the caller then places in its own tree. Colors come from the Palette passed in, while font
 * families and the transparent brush are static and shared by all factories. PrimaryButton also
 * reads the running application's resources, so it can only be called once an Application exists.
 */
using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace SolleTor.Keeper.SimpleApp.Ui;

public static class Ui
{
    /// <summary>
    /// Created once when the class initializes and reused by every control that takes DisplayFont
    /// or TextFont, rather than building a new FontFamily per control.
    /// </summary>
    public static readonly FontFamily DisplayFont = new("Segoe UI Variable Display");
    public static readonly FontFamily TextFont = new("Segoe UI Variable Text");
    /// <summary>
    /// Alpha 0 makes this brush fully see-through; GhostButton uses it so only the text shows.
    /// </summary>
    public static readonly Brush Transparent = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

    /// <summary>
    /// Display and Title differ only in size, 34 against 24; both wrap and center so long headings
    /// stay centered on narrow windows.
    /// </summary>
    public static TextBlock Display(string text, Palette p) => new()
    {
        Text = text, FontFamily = DisplayFont, FontSize = 34, FontWeight = FontWeights.SemiBold,
        Foreground = p.Ink, TextWrapping = TextWrapping.Wrap,
        HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
    };

    public static TextBlock Title(string text, Palette p) => new()
    {
        Text = text, FontFamily = DisplayFont, FontSize = 24, FontWeight = FontWeights.SemiBold,
        Foreground = p.Ink, TextWrapping = TextWrapping.Wrap,
        HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
    };

    /// <summary>
    /// The 6-pixel top margin leaves a gap below a Display or Title placed directly above it.
    /// </summary>
    public static TextBlock Sub(string text, Palette p) => new()
    {
        Text = text, FontFamily = TextFont, FontSize = 14, Foreground = p.Muted,
        TextWrapping = TextWrapping.Wrap,
        HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
        Margin = new Thickness(0, 6, 0, 0),
    };

    /// <summary>
    /// When color is null the text falls back to p.Ink; Caption does the same with p.Muted.
    /// </summary>
    public static TextBlock Body(string text, Palette p, Brush? color = null) => new()
    { Text = text, FontFamily = TextFont, FontSize = 15, Foreground = color ?? p.Ink, TextWrapping = TextWrapping.Wrap };

    public static TextBlock Caption(string text, Palette p, Brush? color = null) => new()
    { Text = text, FontFamily = TextFont, FontSize = 13, Foreground = color ?? p.Muted, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// ToUpperInvariant keeps the uppercasing the same whatever the current culture is.
    /// CharacterSpacing is measured in thousandths of an em, so 60 adds 0.06 em between letters.
    /// </summary>
    public static TextBlock Label(string text, Palette p) => new()
    {
        Text = text.ToUpperInvariant(), FontFamily = TextFont, FontSize = 12,
        FontWeight = FontWeights.SemiBold, CharacterSpacing = 60, Foreground = p.Faint,
        Margin = new Thickness(0, 0, 0, 6),
    };

    /// <summary>
    /// The single padding value is applied equally to all four sides, 20 by default.
    /// </summary>
    public static Border Card(UIElement content, Palette p, double padding = 20) => new()
    {
        Child = content,
        Background = p.Card,
        BorderBrush = p.Line,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(14),
        Padding = new Thickness(padding),
    };

    public static Button PrimaryButton(string text)
    {
        var button = new Button
        {
            Content = text,
            Height = 54,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(11),
            FontFamily = TextFont,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 28, 0, 0),
        };
        // If AccentButtonStyle is missing, or is not a Style, the button keeps its default style
        // instead of throwing.
        if (Application.Current.Resources.TryGetValue("AccentButtonStyle", out var style) && style is Style s)
        {
            button.Style = s;
        }
        return button;
    }

    public static Button GhostButton(string text, Palette p) => new()
    {
        Content = text,
        Background = Transparent,
        BorderThickness = new Thickness(0),
        Foreground = p.Muted,
        FontFamily = TextFont,
        FontSize = 14,
        Padding = new Thickness(6, 6, 6, 6),
        CornerRadius = new CornerRadius(9),
    };

    public static Button PillButton(string text, Palette p) => new()
    {
        Content = text,
        Background = p.AccentSoft,
        Foreground = p.Accent,
        BorderThickness = new Thickness(0),
        Height = 38,
        Padding = new Thickness(16, 0, 16, 0),
        CornerRadius = new CornerRadius(9),
        FontFamily = TextFont,
        FontSize = 13,
        FontWeight = FontWeights.SemiBold,
    };

    /// <summary>
    /// Input and Password share height, corners and font, so text and password fields line up in
    /// the same form.
    /// </summary>
    public static TextBox Input(string placeholder = "") => new()
    {
        PlaceholderText = placeholder,
        Height = 44,
        CornerRadius = new CornerRadius(9),
        FontFamily = TextFont,
        FontSize = 15,
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    public static PasswordBox Password(string placeholder = "") => new()
    {
        PlaceholderText = placeholder,
        Height = 44,
        CornerRadius = new CornerRadius(9),
        FontFamily = TextFont,
        FontSize = 15,
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    public static ComboBox Combo() => new()
    {
        Height = 44,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        CornerRadius = new CornerRadius(9),
        FontFamily = TextFont,
        FontSize = 15,
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Draws one dot per step: dots before current are accent at 0.45 opacity, the current one is
    /// full accent, and later ones use p.Line. For total 4 and current 2, dots 0 and 1 are dimmed
    /// accent, dot 2 is solid accent and dot 3 is p.Line. A total of 0 or less gives an empty
    /// panel.
    /// </summary>
    public static UIElement Dots(int total, int current, Palette p)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 34),
        };
        for (var i = 0; i < total; i++)
        {
            var dot = new Ellipse { Width = 7, Height = 7 };
            if (i < current)
            {
                dot.Fill = p.Accent;
                dot.Opacity = 0.45;
            }
            else if (i == current)
            {
                dot.Fill = p.Accent;
            }
            else
            {
                dot.Fill = p.Line;
            }
            panel.Children.Add(dot);
        }
        return panel;
    }

    /// <summary>
    /// Only subscribes the handler; it is never removed here, so the element keeps a reference to
    /// it.
    /// </summary>
    public static void OnTap(UIElement element, TappedEventHandler handler) => element.Tapped += handler;
}
