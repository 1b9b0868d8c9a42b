/*
 * Shared colours and the rules that pick them: fixed opaque brushes are created once, and mapping
 * methods choose one by finding severity, account type, suspicion flag or status tone. ApplyStatus
 * combines the tone's brush and symbol to update an icon and a text block together.
 */
using SolleTor.Keeper.Contracts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace SolleTor.Keeper.App.Models;

public static class KeeperVisuals
{
    /// <summary>
    /// The brushes are built once in static initialisation, and every view model that uses them
    /// holds the same instance.
    /// </summary>
    public static SolidColorBrush SuccessBrush { get; } = CreateBrush(2, 122, 72);
    public static SolidColorBrush NeutralBrush { get; } = CreateBrush(107, 100, 120);
    public static SolidColorBrush InformationalBrush { get; } = CreateBrush(139, 92, 246);
    public static SolidColorBrush WarningBrush { get; } = CreateBrush(161, 98, 7);
    public static SolidColorBrush ErrorBrush { get; } = CreateBrush(217, 45, 32);
    public static SolidColorBrush CriticalBrush { get; } = CreateBrush(158, 28, 1);

    /// <summary>
    /// Any severity not listed here, including unknown values, falls back to neutral.
    /// </summary>
    public static SolidColorBrush GetFindingBrush(FindingSeverity severity) => severity switch
    {
        FindingSeverity.Critical => CriticalBrush,
        FindingSeverity.Error => ErrorBrush,
        FindingSeverity.Warning => WarningBrush,
        FindingSeverity.Informational => InformationalBrush,
        _ => NeutralBrush
    };

    /// <summary>
    /// A non-built-in administrator gets critical, a built-in administrator gets warning, and a
    /// built-in non-administrator gets neutral, as does any other non-administrator.
    /// </summary>
    public static SolidColorBrush GetAccountBrush(bool isAdministrator, bool isBuiltIn)
    {
        if (isAdministrator && !isBuiltIn)
        {
            return CriticalBrush;
        }

        if (isAdministrator)
        {
            return WarningBrush;
        }

        return NeutralBrush;
    }

    public static SolidColorBrush GetPersistenceBrush(bool isSuspicious) => isSuspicious ? WarningBrush : NeutralBrush;

    /// <summary>
    /// Neutral and any undefined tone share the neutral brush and the Help symbol.
    /// </summary>
    public static SolidColorBrush GetStatusBrush(KeeperStatusTone tone) => tone switch
    {
        KeeperStatusTone.Success => SuccessBrush,
        KeeperStatusTone.Warning => WarningBrush,
        KeeperStatusTone.Error => ErrorBrush,
        _ => NeutralBrush
    };

    public static Symbol GetStatusSymbol(KeeperStatusTone tone) => tone switch
    {
        KeeperStatusTone.Success => Symbol.Accept,
        KeeperStatusTone.Warning => Symbol.Important,
        KeeperStatusTone.Error => Symbol.Cancel,
        _ => Symbol.Help
    };

    /// <summary>
    /// The icon and the text get the same brush, so the colour of both always matches the symbol.
    /// </summary>
    public static void ApplyStatus(SymbolIcon icon, TextBlock textBlock, KeeperStatusTone tone, string text)
    {
        var brush = GetStatusBrush(tone);
        icon.Symbol = GetStatusSymbol(tone);
        icon.Foreground = brush;
        textBlock.Foreground = brush;
        textBlock.Text = text;
    }

    /// <summary>
    /// Alpha is fixed at 255, so every brush is fully opaque.
    /// </summary>
    private static SolidColorBrush CreateBrush(byte red, byte green, byte blue)
    {
        return new SolidColorBrush(Color.FromArgb(255, red, green, blue));
    }
}
