// Stand-in for the tray icon control of H.NotifyIcon.WinUI (TaskbarIcon, GeneratedIconSource),
// which the package registry here does not serve. MainPage.xaml declares the EM app's tray icon
// with it. Built on the served H.NotifyIcon core: only the members the EM app uses.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Input;
using H.NotifyIcon.Core;
using H.NotifyIcon.EfficiencyMode;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Brush = Microsoft.UI.Xaml.Media.Brush;
using SolidColorBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;

namespace H.NotifyIcon;

/// <summary>
/// A round tray icon drawn from a text glyph.
/// </summary>
public sealed class GeneratedIconSource
{
    public string Text { get; set; } = string.Empty;
    public Brush? Foreground { get; set; }
    public Brush? Background { get; set; }

    internal nint CreateIconHandle()
    {
        using var bitmap = new Bitmap(32, 32);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            using var background = new SolidBrush(ToColor(Background, System.Drawing.Color.Transparent));
            graphics.FillEllipse(background, 0, 0, 31, 31);
            using var foreground = new SolidBrush(ToColor(Foreground, System.Drawing.Color.White));
            using var font = new Font("Segoe UI Symbol", 18, GraphicsUnit.Pixel);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            graphics.DrawString(Text, font, foreground, new RectangleF(0, 0, 32, 32), format);
        }

        return bitmap.GetHicon();
    }

    private static System.Drawing.Color ToColor(Brush? brush, System.Drawing.Color fallback) =>
        brush is SolidColorBrush solid
            ? System.Drawing.Color.FromArgb(solid.Color.A, solid.Color.R, solid.Color.G, solid.Color.B)
            : fallback;
}

/// <summary>
/// A tray icon declared in XAML. Its <see cref="UIElement.ContextFlyout"/> menu items become the
/// icon's right-click menu (visible items only, tracked as their visibility changes); a left
/// double click runs <see cref="DoubleClickCommand"/>.
/// </summary>
public sealed partial class TaskbarIcon : Control, IDisposable
{
    private TrayIconWithContextMenu? _trayIcon;
    private nint _iconHandle;
    private string _toolTipText = string.Empty;

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(nint iconHandle);

    public GeneratedIconSource? IconSource { get; set; }

    public ICommand? DoubleClickCommand { get; set; }

    public bool IsDisposed { get; private set; }

    public string ToolTipText
    {
        get => _toolTipText;
        set
        {
            _toolTipText = value;
            _trayIcon?.UpdateToolTip(value);
        }
    }

    /// <summary>
    /// Puts the icon in the tray now; throws when the shell refuses it, so the caller can retry.
    /// </summary>
    public void ForceCreate(bool enablesEfficiencyMode = true)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        if (_trayIcon is not null)
        {
            return;
        }

        var iconHandle = (IconSource ?? new GeneratedIconSource()).CreateIconHandle();
        var trayIcon = new TrayIconWithContextMenu
        {
            Icon = iconHandle,
            ToolTip = _toolTipText,
            ContextMenu = BuildContextMenu()
        };
        try
        {
            trayIcon.MessageWindow.MouseEventReceived += (_, args) =>
            {
                if (args.MouseEvent == MouseEvent.IconLeftDoubleClick)
                {
                    Run(DoubleClickCommand);
                }
            };
            trayIcon.Create();
        }
        catch
        {
            trayIcon.Dispose();
            DestroyIcon(iconHandle);
            throw;
        }

        _trayIcon = trayIcon;
        _iconHandle = iconHandle;
        if (enablesEfficiencyMode)
        {
            EfficiencyModeUtilities.SetEfficiencyMode(true);
        }
    }

    public void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }

        IsDisposed = true;
        _trayIcon?.Dispose();
        _trayIcon = null;
        if (_iconHandle != nint.Zero)
        {
            DestroyIcon(_iconHandle);
            _iconHandle = nint.Zero;
        }
    }

    private PopupMenu BuildContextMenu()
    {
        var menu = new PopupMenu();
        if (ContextFlyout is not MenuFlyout flyout)
        {
            return menu;
        }

        foreach (var item in flyout.Items)
        {
            PopupItem popupItem = item is MenuFlyoutItem menuItem
                ? new PopupMenuItem(menuItem.Text, (_, _) => Run(menuItem.Command))
                : new PopupMenuSeparator();
            popupItem.Visible = item.Visibility == Visibility.Visible;
            item.RegisterPropertyChangedCallback(VisibilityProperty, (_, _) => popupItem.Visible = item.Visibility == Visibility.Visible);
            menu.Items.Add(popupItem);
        }

        return menu;
    }

    /// <summary>
    /// Menu and mouse events come from the icon's message window; commands run on the UI thread.
    /// </summary>
    private void Run(ICommand? command)
    {
        DispatcherQueue.TryEnqueue(() => command?.Execute(null));
    }
}
