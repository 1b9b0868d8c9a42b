/*
 * Holds the brushes the UI paints with and picks a light or dark set from an element's current
 * theme. Each call to For builds a fresh Palette whose brushes come from B, so no brush is shared
 * between calls. C turns a six- or eight-digit hex string into a color; with eight digits, the
 * first two are alpha.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace SolleTor.Keeper.SimpleApp.Ui;

public sealed class Palette
{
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
    /// <summary>
    /// Soft variants use an eight-digit value with a low leading alpha byte, giving a translucent
    /// tint of the matching solid colour.
    /// </summary>
    public required Brush AccentSoft { get; init; }
    public required Brush AccentHover { get; init; }
    public required Brush Ok { get; init; }
    public required Brush OkSoft { get; init; }
    public required Brush Warn { get; init; }
    public required Brush WarnBg { get; init; }
    public required Brush WarnLine { get; init; }

    /// <summary>
    /// ActualTheme reports the resolved theme, so any element that isn't effectively dark gets the
    /// light palette.
    /// </summary>
    public static Palette For(FrameworkElement element) =>
        element.ActualTheme == ElementTheme.Dark ? Dark() : Light();

    static Palette Light() => new()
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
        WarnLine = B("#EDDAB6")
    };

    static Palette Dark() => new()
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
        WarnLine = B("#584419")
    };

    public static SolidColorBrush B(string hex) => new(C(hex));

    /// <summary>
    /// Example: "#147C3AED" trims to eight digits, so a = 0x14, the offset moves to 2, and r =
    /// 0x7C, g = 0x3A, b = 0xED. "#FFFFFF" keeps a = 0xFF at offset 0. A non-hex character makes
    /// Convert.ToByte throw, and fewer than six digits after any alpha make Substring throw.
    /// </summary>
    public static Color C(string hex)
    {
        string h = hex.TrimStart('#');
        byte a = 0xFF;
        int o = 0;
        if (h.Length == 8)
        {
            a = Convert.ToByte(h.Substring(0, 2), 16);
            o = 2;
        }

        byte r = Convert.ToByte(h.Substring(o, 2), 16);
        byte g = Convert.ToByte(h.Substring(o + 2, 2), 16);
        byte b = Convert.ToByte(h.Substring(o + 4, 2), 16);
        return Color.FromArgb(a, r, g, b);
    }
}
