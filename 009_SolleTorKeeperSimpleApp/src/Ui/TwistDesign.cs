/*
 * Defines the Twist look. Palette turns hex strings into a light or dark set of brushes, picked
 * from an element's resolved theme. The static Ui factory builds text blocks, cards, buttons,
 * inputs, progress dots and banners, each coloured from a Palette the caller passes in. Fonts and
 * the transparent brush are shared statics, but every Palette.For call builds fresh brushes.
 * Controls already built keep the brushes they were given, so callers must call Palette.For again
 * after a theme switch. Primary buttons also look up the app-wide AccentButtonStyle resource, so
 * Application.Current must exist when they are made.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace SolleTor.Keeper.SimpleApp.Ui;

/// <summary>Colour tokens for the Twist design (light and dark).</summary>
public sealed class Palette
{
    /// <summary>
    /// Every token is required and init-only, so the compiler makes Light and Dark set all of them;
    /// adding a token means adding it to both initializers.
    /// </summary>
    public required bool IsDark { get; init; }
    public required Brush Page { get; init; }
    public required Brush Ink { get; init; }
    public required Brush Muted { get; init; }
    public required Brush Faint { get; init; }
    public required Brush Card { get; init; }
    public required Brush Line { get; init; }
    public required Brush Hair { get; init; }
    public required Brush Accent { get; init; }
    public required Brush AccentInk { get; init; }
    public required Brush AccentSoft { get; init; }
    public required Brush AccentHover { get; init; }
    public required Brush Ok { get; init; }
    public required Brush OkSoft { get; init; }
    public required Brush Warn { get; init; }
    public required Brush WarnBg { get; init; }
    public required Brush WarnLine { get; init; }

    /// <summary>
    /// ActualTheme is the theme as resolved for this element, so any value other than Dark falls
    /// through to the light set.
    /// </summary>
    public static Palette For(FrameworkElement element) =>
        element.ActualTheme == ElementTheme.Dark ? Dark() : Light();

    private static Palette Light() => new()
    {
        IsDark = false,
        Page = B("#F4F0FB"),
        Ink = B("#181327"),
        Muted = B("#5B5470"),
        Faint = B("#8B82A6"),
        Card = B("#FFFFFF"),
        Line = B("#E9E3F5"),
        Hair = B("#F0EBF8"),
        Accent = B("#7C3AED"),
        AccentInk = B("#FFFFFF"),
        AccentSoft = B("#147C3AED"),
        AccentHover = B("#6D28D9"),
        Ok = B("#15803D"),
        OkSoft = B("#1415803D"),
        Warn = B("#B45309"),
        WarnBg = B("#FDF3E3"),
        WarnLine = B("#EDDAB6"),
    };

    private static Palette Dark() => new()
    {
        IsDark = true,
        Page = B("#120C1C"),
        Ink = B("#E9E5F5"),
        Muted = B("#A79DC7"),
        Faint = B("#7A7099"),
        Card = B("#241A34"),
        Line = B("#342A4C"),
        Hair = B("#2B2140"),
        Accent = B("#A78BFA"),
        AccentInk = B("#1A1033"),
        AccentSoft = B("#24A78BFA"),
        AccentHover = B("#BDA4FC"),
        Ok = B("#4ADE80"),
        OkSoft = B("#204ADE80"),
        Warn = B("#FBBF24"),
        WarnBg = B("#3A2C14"),
        WarnLine = B("#584419"),
    };

    /// <summary>
    /// Builds a new SolidColorBrush on every call, so no brush instance is shared between two
    /// Palette objects.
    /// </summary>
    public static SolidColorBrush B(string hex) => new(C(hex));

    public static Color C(string hex)
    {
        // TrimStart removes every leading '#', so the prefix is optional.
        var s = hex.TrimStart('#');
        byte a = 0xFF;
        int offset = 0;
        // Only an 8-digit string is read as alpha first, then RGB. Any other length is read as RGB
        // from the start with full opacity. For example, "#112233" gives A=0xFF, R=0x11, G=0x22,
        // B=0x33, while "#80112233" gives A=0x80 and the same RGB.
        if (s.Length == 8)
        {
            a = Convert.ToByte(s[..2], 16);
            offset = 2;
        }
        // A string shorter than six digits makes Substring throw ArgumentOutOfRangeException, and
        // a non-hex digit makes Convert.ToByte throw FormatException.
        byte r = Convert.ToByte(s.Substring(offset, 2), 16);
        byte g = Convert.ToByte(s.Substring(offset + 2, 2), 16);
        byte b = Convert.ToByte(s.Substring(offset + 4, 2), 16);
        return Color.FromArgb(a, r, g, b);
    }
}

/// <summary>UI factory — thin wrappers over WinUI controls carrying the Twist styling.</summary>
public static class Ui
{
    /// <summary>
    /// The FontFamily objects are created once and shared by every control the factory builds.
    /// </summary>
    public static readonly FontFamily DisplayFont = new("Segoe UI Variable Display");
    public static readonly FontFamily TextFont = new("Segoe UI Variable Text");
    /// <summary>
    /// Alpha 0 makes this brush fully see-through. GhostButton uses it so the button has no visible
    /// fill.
    /// </summary>
    public static readonly Brush Transparent = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

    // ────── text ──────

    public static TextBlock Display(string text, Palette p) => new()
    {
        Text = text,
        FontFamily = DisplayFont,
        FontSize = 34,
        FontWeight = FontWeights.SemiBold,
        Foreground = p.Ink,
        TextWrapping = TextWrapping.Wrap,
        HorizontalAlignment = HorizontalAlignment.Center,
        TextAlignment = TextAlignment.Center,
    };

    /// <summary>
    /// Same layout as Display but smaller, for headings below the top level.
    /// </summary>
    public static TextBlock Title(string text, Palette p) => new()
    {
        Text = text,
        FontFamily = DisplayFont,
        FontSize = 24,
        FontWeight = FontWeights.SemiBold,
        Foreground = p.Ink,
        TextWrapping = TextWrapping.Wrap,
        HorizontalAlignment = HorizontalAlignment.Center,
        TextAlignment = TextAlignment.Center,
    };

    /// <summary>
    /// The 6 px top margin separates it from a Title or Display placed directly above.
    /// </summary>
    public static TextBlock Sub(string text, Palette p) => new()
    {
        Text = text,
        FontFamily = TextFont,
        FontSize = 14,
        Foreground = p.Muted,
        TextWrapping = TextWrapping.Wrap,
        HorizontalAlignment = HorizontalAlignment.Center,
        TextAlignment = TextAlignment.Center,
        Margin = new Thickness(0, 6, 0, 0),
    };

    /// <summary>
    /// The optional color replaces the default Ink foreground; passing null keeps Ink.
    /// </summary>
    public static TextBlock Body(string text, Palette p, Brush? color = null) => new()
    {
        Text = text,
        FontFamily = TextFont,
        FontSize = 15,
        Foreground = color ?? p.Ink,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// The default foreground is Muted rather than Ink; a non-null color overrides it.
    /// </summary>
    public static TextBlock Caption(string text, Palette p, Brush? color = null) => new()
    {
        Text = text,
        FontFamily = TextFont,
        FontSize = 13,
        Foreground = color ?? p.Muted,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// CharacterSpacing is in thousandths of an em, so 60 adds 0.06 em between letters of the
    /// upper-cased text.
    /// </summary>
    public static TextBlock Label(string text, Palette p) => new()
    {
        Text = text.ToUpperInvariant(),
        FontFamily = TextFont,
        FontSize = 12,
        FontWeight = FontWeights.SemiBold,
        CharacterSpacing = 60,
        Foreground = p.Faint,
        Margin = new Thickness(0, 0, 0, 6),
    };

    // ────── containers ──────

    public static Border Card(UIElement content, Palette p, double padding = 20, double radius = 14) => new()
    {
        Child = content,
        Background = p.Card,
        BorderBrush = p.Line,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(radius),
        Padding = new Thickness(padding),
    };

    // ────── buttons ──────

    public static Button PrimaryButton(string text)
    {
        // Height, margin and font are set as local values, and local values take precedence over
        // setters in a Style. They stay in effect after the accent style is applied below.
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
        // If the resource is missing or is not a Style, the button keeps the default style plus
        // the local values above.
        if (Application.Current.Resources.TryGetValue("AccentButtonStyle", out var s) && s is Style style)
        {
            button.Style = style;
        }
        return button;
    }

    /// <summary>
    /// Zero border and the shared transparent brush leave only the Muted text visible.
    /// </summary>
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

    /// <summary>
    /// Tinted fill from AccentSoft with Accent text. Horizontal padding only, since height is fixed
    /// at 38.
    /// </summary>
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

    // ────── inputs ──────

    public static TextBox Input(string placeholder = "") => new()
    {
        PlaceholderText = placeholder,
        Height = 44,
        CornerRadius = new CornerRadius(9),
        FontFamily = TextFont,
        FontSize = 15,
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Same height, radius and font as Input and Combo, so mixed fields line up in a form.
    /// </summary>
    public static PasswordBox Password(string placeholder = "") => new()
    {
        PlaceholderText = placeholder,
        Height = 44,
        CornerRadius = new CornerRadius(9),
        FontFamily = TextFont,
        FontSize = 15,
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Unlike Input and Password, it stretches to the container width explicitly.
    /// </summary>
    public static ComboBox Combo() => new()
    {
        Height = 44,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        CornerRadius = new CornerRadius(9),
        FontFamily = TextFont,
        FontSize = 15,
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    // ────── flow indicators ──────

    public static UIElement Dots(int total, int current, Palette p)
    {
        // The bottom margin of 34 leaves space before the content under the dots.
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 34),
        };
        // Steps before current are dimmed accent, current is full accent, later ones use Line. For
        // example, total=4 and current=2 gives two dimmed dots, one solid dot and one Line dot. A
        // current of total or more dims all of them, and total of 0 or less returns an empty
        // panel.
        for (int i = 0; i < total; i++)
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
    /// Only adds the handler; each call stacks another subscription and nothing here removes it.
    /// </summary>
    public static void OnTap(UIElement element, TappedEventHandler handler) =>
        element.Tapped += handler;

    // ────── shared row components ──────

    /// <summary>Person avatar badge — circular, soft accent background, bold initial.</summary>
    public static Border AvatarBadge(string name, Palette p, double size = 38)
    {
        // A null, empty or blank name shows "?"; otherwise leading spaces are trimmed before
        // taking the first character, so "  zed" shows "Z".
        var initial = string.IsNullOrWhiteSpace(name) ? "?" : char.ToUpperInvariant(name.Trim()[0]).ToString();
        // Equal width and height with a corner radius of half the size make a circle. The letter
        // is 0.42 of the size, about 16 for the default 38.
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = p.AccentSoft,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = initial,
                FontFamily = TextFont,
                FontSize = size * 0.42,
                FontWeight = FontWeights.SemiBold,
                Foreground = p.Accent,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }

    /// <summary>Green check badge.</summary>
    public static Border GreenCheckBadge(Palette p, double size = 24) => new()
    {
        Width = size,
        Height = size,
        CornerRadius = new CornerRadius(size / 2),
        Background = p.Ok,
        VerticalAlignment = VerticalAlignment.Center,
        Child = Icons.CheckOnly(p.AccentInk, size * 0.56),
    };

    /// <summary>Numbered bubble for step sections.</summary>
    public static Border StepNumberBadge(int number, Palette p) => new()
    {
        Width = 24,
        Height = 24,
        CornerRadius = new CornerRadius(12),
        Background = p.Accent,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(0, 1, 0, 0),
        Child = new TextBlock
        {
            Text = number.ToString(),
            FontFamily = TextFont,
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = p.AccentInk,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        },
    };

    /// <summary>Warning banner with a warning icon and wrapped text.</summary>
    public static Border WarnBanner(string text, Palette p)
    {
        // An Auto column sized to the icon and a Star column for the text let the text wrap inside
        // the remaining width.
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The 2 px top margin nudges the top-aligned icon down to meet the first line of text.
        FontIcon icon = new FontIcon
        {
            Glyph = "\uE7BA",
            FontSize = 15,
            Foreground = p.Warn,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        };
        var line = new TextBlock
        {
            Text = text,
            FontFamily = TextFont,
            FontSize = 13.5,
            Foreground = p.Warn,
            TextWrapping = TextWrapping.Wrap,
        };
        // Column placement is set before adding, so each child goes straight into its column.
        Grid.SetColumn(icon, 0);
        Grid.SetColumn(line, 1);
        grid.Children.Add(icon);
        grid.Children.Add(line);

        // Uses WarnBg fill and a WarnLine border, while InfoBanner has no border.
        return new Border
        {
            Background = p.WarnBg,
            BorderBrush = p.WarnLine,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12, 16, 12),
            Child = grid,
        };
    }

    /// <summary>Accent-tinted info banner with an optional bold lead.</summary>
    public static Border InfoBanner(string text, Palette p, string? boldPrefix = null, string glyph = "\uE946")
    {
        // Same two-column layout as WarnBanner, so both banners wrap the same way.
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        FontIcon icon = new FontIcon
        {
            Glyph = glyph,
            FontSize = 15,
            Foreground = p.Accent,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        };
        var line = new TextBlock
        {
            FontFamily = TextFont,
            FontSize = 13.5,
            Foreground = p.Ink,
            TextWrapping = TextWrapping.Wrap,
        };
        // The bold run is placed directly before the text with no space added, so callers must
        // include any separating space in boldPrefix.
        if (!string.IsNullOrEmpty(boldPrefix))
        {
            line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = boldPrefix, FontWeight = FontWeights.SemiBold });
        }
        line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = text });
        Grid.SetColumn(icon, 0);
        Grid.SetColumn(line, 1);
        grid.Children.Add(icon);
        grid.Children.Add(line);

        return new Border
        {
            Background = p.AccentSoft,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12, 16, 12),
            Child = grid,
        };
    }

    /// <summary>Compact accent primary button.</summary>
    public static Button CompactPrimaryButton(string text)
    {
        // Same accent-style lookup as PrimaryButton, but 42 px high, sized to its content with no
        // stretch, and with no top margin.
        var button = new Button
        {
            Content = text,
            Height = 42,
            Padding = new Thickness(22, 0, 22, 0),
            CornerRadius = new CornerRadius(10),
            FontFamily = TextFont,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
        };
        // Falls back to the default button style when AccentButtonStyle is absent or not a Style.
        if (Application.Current.Resources.TryGetValue("AccentButtonStyle", out var s) && s is Style style)
        {
            button.Style = style;
        }
        return button;
    }

    /// <summary>Compact secondary button with border.</summary>
    public static Button SecondaryButton(string text, Palette p) => new()
    {
        Content = text,
        Height = 42,
        Padding = new Thickness(20, 0, 20, 0),
        CornerRadius = new CornerRadius(10),
        Background = p.Card,
        BorderBrush = p.Line,
        BorderThickness = new Thickness(1),
        Foreground = p.Ink,
        FontFamily = TextFont,
        FontSize = 14,
        FontWeight = FontWeights.Medium,
    };

    /// <summary>Footer bar — ghost-link left, primary right.</summary>
    public static Grid FooterBar(FrameworkElement? left, FrameworkElement? right)
    {
        // The 24 px top margin separates the footer from the content above it.
        var grid = new Grid
        {
            Margin = new Thickness(0, 24, 0, 0),
        };
        // The Star first column takes the spare width and the Auto second column fits the right
        // element, which pushes that element to the far edge.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Either side may be null and is then just left out. The passed elements have their
        // alignment and Grid column overwritten, and an element that already has a parent panel
        // cannot be added here.
        if (left != null)
        {
            left.HorizontalAlignment = HorizontalAlignment.Left;
            left.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(left, 0);
            grid.Children.Add(left);
        }
        if (right != null)
        {
            right.HorizontalAlignment = HorizontalAlignment.Right;
            right.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);
        }
        return grid;
    }
}
