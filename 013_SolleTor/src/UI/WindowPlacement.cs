/*
 * Sizes and centers a WinUI window from DIP values and enforces a minimum drag size. Apply
 * converts sizes to device pixels using the window's DPI, caps them to the display work area,
 * records the minimum per native handle in a static dictionary and subclasses the window. The
 * subclass procedure answers WM_GETMINMAXINFO from that dictionary. On WM_NCDESTROY it drops the
 * entry and removes itself.
 */
using Microsoft.UI.Windowing;
using Windows.Graphics;

namespace SolleTor.UI;

public static class WindowPlacement
{
    private const int WmGetMinMaxInfo = 0x0024;
    private const int WmNcDestroy = 0x0082;
    // Keep a small margin for the Windows taskbar while still using most of a
    // compact laptop display instead of forcing the harness into a tiny window.
    private const double WorkAreaFillRatio = 0.92;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint windowHandle);

    [System.Runtime.InteropServices.DllImport("comctl32.dll", SetLastError = true)]
    private static extern bool SetWindowSubclass(
        nint windowHandle,
        SubclassProc subclassProc,
        nuint subclassId,
        nint referenceData);

    [System.Runtime.InteropServices.DllImport("comctl32.dll", SetLastError = true)]
    private static extern bool RemoveWindowSubclass(
        nint windowHandle,
        SubclassProc subclassProc,
        nuint subclassId);

    [System.Runtime.InteropServices.DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(
        nint windowHandle,
        uint message,
        nint wParam,
        nint lParam);

    /// <summary>
    /// The delegate lives in a static field so the function pointer handed to native code stays
    /// valid, and the same instance is passed to RemoveWindowSubclass.
    /// </summary>
    private static readonly SubclassProc WindowSubclassProc = OnWindowMessage;
    /// <summary>
    /// Keyed by native window handle; calling Apply again on the same window overwrites its entry.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<nint, SizeInt32> MinimumSizes = [];

    /// <summary>
    /// Sizes the window in device pixels from DIP values so scaled displays
    /// receive a window of the intended physical size.
    /// </summary>
    public static void Apply(
        Microsoft.UI.Xaml.Window window,
        double width,
        double height,
        double minWidth,
        double minHeight)
    {
        nint windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(window);
        // 96 DPI is 100% scaling. At 144 DPI the scale is 1.5, so 840x560 becomes 1260x840 device
        // pixels.
        double scale = GetDpiForWindow(windowHandle) / 96.0;
        var size = ScaleSize(width, height, scale);
        var minimumSize = ScaleSize(minWidth, minHeight, scale);
        var workArea = DisplayArea.GetFromWindowId(
            window.AppWindow.Id,
            DisplayAreaFallback.Nearest).WorkArea;

        // On a 1366x728 work area the cap is 1257x670 (92%, rounded), so 1260x840 shrinks to
        // 1257x670. The minimum size is capped the same way.
        size = ConstrainToWorkArea(size, workArea);
        minimumSize = ConstrainToWorkArea(minimumSize, workArea);
        MinimumSizes[windowHandle] = minimumSize;
        SetWindowSubclass(windowHandle, WindowSubclassProc, 0, nint.Zero);

        PointInt32 position = CenterInWorkArea(size, workArea);
        window.AppWindow.MoveAndResize(
            new RectInt32(position.X, position.Y, size.Width, size.Height));
    }

    private static PointInt32 CenterInWorkArea(SizeInt32 size, RectInt32 workArea)
    {
        // Halves the spare space with integer division, so 1366-1257=109 gives an offset of 54.
        // Math.Max pins an oversized window to the work area edge.
        var x = workArea.X + Math.Max(0, (workArea.Width - size.Width) / 2);
        var y = workArea.Y + Math.Max(0, (workArea.Height - size.Height) / 2);
        return new PointInt32(x, y);
    }

    private static SizeInt32 ScaleSize(double width, double height, double scale) =>
        new(
            (int)Math.Round(width * scale),
            (int)Math.Round(height * scale));

    private static SizeInt32 ConstrainToWorkArea(SizeInt32 size, RectInt32 workArea)
    {
        // Math.Max keeps each bound at least 1, even for a zero-sized work area.
        var maximumWidth = Math.Max(
            1,
            (int)Math.Round(workArea.Width * WorkAreaFillRatio));
        var maximumHeight = Math.Max(
            1,
            (int)Math.Round(workArea.Height * WorkAreaFillRatio));

        return new SizeInt32(
            Math.Min(size.Width, maximumWidth),
            Math.Min(size.Height, maximumHeight));
    }

    private static nint OnWindowMessage(
        nint windowHandle,
        uint message,
        nint wParam,
        nint lParam,
        nuint subclassId,
        nint referenceData)
    {
        if (message == WmGetMinMaxInfo && MinimumSizes.TryGetValue(windowHandle, out SizeInt32 minimumSize))
        {
            // lParam points at the system's MINMAXINFO. Only MinTrackSize is overwritten, and
            // returning zero marks the message as handled.
            var minMaxInfo = System.Runtime.InteropServices.Marshal.PtrToStructure<MinMaxInfo>(lParam);
            minMaxInfo.MinTrackSize = new Point(minimumSize.Width, minimumSize.Height);
            System.Runtime.InteropServices.Marshal.StructureToPtr(minMaxInfo, lParam, false);
            return nint.Zero;
        }

        if (message == WmNcDestroy)
        {
            // WM_NCDESTROY is the last message a window receives, so the entry and the subclass
            // are removed here before default handling.
            MinimumSizes.Remove(windowHandle);
            RemoveWindowSubclass(windowHandle, WindowSubclassProc, subclassId);
        }

        return DefSubclassProc(windowHandle, message, wParam, lParam);
    }

    private struct Point(int x, int y)
    {
        public int X = x;
        public int Y = y;
    }

    /// <summary>
    /// The field order mirrors the native MINMAXINFO layout: five points of two 32-bit integers
    /// each.
    /// </summary>
    private struct MinMaxInfo
    {
        public Point Reserved;
        public Point MaxSize;
        public Point MaxPosition;
        public Point MinTrackSize;
        public Point MaxTrackSize;
    }

    private delegate nint SubclassProc(
        nint windowHandle,
        uint message,
        nint wParam,
        nint lParam,
        nuint subclassId,
        nint referenceData);
}
