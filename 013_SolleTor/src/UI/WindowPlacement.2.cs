/*
 * Sizes a window, centres it on its display's work area and enforces a minimum drag size. Apply
 * turns device-independent sizes into pixels and caps both sizes at 92% of the work area. It then
 * records the minimum under the window handle and subclasses the window. The subclass procedure
 * answers WM_GETMINMAXINFO from that record, and on WM_NCDESTROY it drops the record and removes
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics;
using WinRT.Interop;

namespace SolleTor.UI;

public static class WindowPlacement
{
    private const int WmGetMinMaxInfo = 0x0024;
    private const int WmNcDestroy = 0x0082;
    private const double WorkAreaFillRatio = 0.92;

    /// <summary>
    /// Held in a static field so the delegate handed to native code is not garbage-collected while
    /// windows are subclassed.
    /// </summary>
    private static readonly SubclassProc WindowSubclassProc = OnWindowMessage;
    private static readonly Dictionary<nint, SizeInt32> MinimumSizes = [];

    public static void Apply(Window window, double width, double height, double minWidth, double minHeight)
    {
        var handle = WindowNative.GetWindowHandle(window);
        // 96 DPI gives a scale of 1.0; at 144 DPI the scale is 1.5, which turns 840x560 into
        // 1260x840 pixels.
        var scale = GetDpiForWindow(handle) / 96.0;
        var requestedSize = ScaleSize(width, height, scale);
        var requestedMinimumSize = ScaleSize(minWidth, minHeight, scale);
        var workArea = DisplayArea.GetFromWindowId(window.AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;

        requestedSize = ConstrainToWorkArea(requestedSize, workArea);
        // The minimum is clamped too, so it never exceeds what fits on this display.
        requestedMinimumSize = ConstrainToWorkArea(requestedMinimumSize, workArea);
        MinimumSizes[handle] = requestedMinimumSize;

        _ = SetWindowSubclass(handle, WindowSubclassProc, UIntPtr.Zero, IntPtr.Zero);

        var position = CenterInWorkArea(requestedSize, workArea);
        window.AppWindow.MoveAndResize(new RectInt32(position.X, position.Y, requestedSize.Width, requestedSize.Height));
    }

    private static PointInt32 CenterInWorkArea(SizeInt32 size, RectInt32 workArea)
    {
        // Math.Max stops the window from starting left of or above the work area; for example, a
        // 1920-wide area and a 1260-wide window give x = X + 330.
        var x = workArea.X + Math.Max(0, (workArea.Width - size.Width) / 2);
        var y = workArea.Y + Math.Max(0, (workArea.Height - size.Height) / 2);
        return new PointInt32(x, y);
    }

    private static SizeInt32 ScaleSize(double width, double height, double scale)
    {
        return new SizeInt32((int)Math.Round(width * scale), (int)Math.Round(height * scale));
    }

    private static SizeInt32 ConstrainToWorkArea(SizeInt32 size, RectInt32 workArea)
    {
        // For example, a 1920x1040 work area caps sizes at 1766x957; Math.Max keeps each cap at 1
        // pixel or more.
        var maxWidth = Math.Max(1, (int)Math.Round(workArea.Width * WorkAreaFillRatio));
        var maxHeight = Math.Max(1, (int)Math.Round(workArea.Height * WorkAreaFillRatio));

        return new SizeInt32(Math.Min(size.Width, maxWidth), Math.Min(size.Height, maxHeight));
    }

    private static nint OnWindowMessage(
        nint windowHandle,
        uint message,
        nint wParam,
        nint lParam,
        nuint subclassId,
        nint referenceData)
    {
        if (message == WmGetMinMaxInfo && MinimumSizes.TryGetValue(windowHandle, out var minimumSize))
        {
            // lParam points to the system's MINMAXINFO. Only MinTrackSize is changed before the
            // structure is written back, and this message is not passed on.
            var minMaxInfo = Marshal.PtrToStructure<MinMaxInfo>(lParam);
            minMaxInfo.MinTrackSize = new Point(minimumSize.Width, minimumSize.Height);
            Marshal.StructureToPtr(minMaxInfo, lParam, false);
            return nint.Zero;
        }

        // This is the last message a window receives, so its entry and its subclass are removed
        // here; the message itself still goes on to DefSubclassProc below.
        if (message == WmNcDestroy)
        {
            MinimumSizes.Remove(windowHandle);
            _ = RemoveWindowSubclass(windowHandle, WindowSubclassProc, subclassId);
        }

        return DefSubclassProc(windowHandle, message, wParam, lParam);
    }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint windowHandle);

    [DllImport("comctl32.dll", SetLastError = true)]
    private static extern bool SetWindowSubclass(
        nint windowHandle,
        SubclassProc subclassProc,
        nuint subclassId,
        nint referenceData);

    [DllImport("comctl32.dll", SetLastError = true)]
    private static extern bool RemoveWindowSubclass(nint windowHandle, SubclassProc subclassProc, nuint subclassId);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint windowHandle, uint message, nint wParam, nint lParam);

    private delegate nint SubclassProc(
        nint windowHandle,
        uint message,
        nint wParam,
        nint lParam,
        nuint subclassId,
        nint referenceData);

    private struct Point
    {
        public int X;
        public int Y;

        public Point(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// The field order matches the Win32 MINMAXINFO layout of five POINTs, and the marshalling
    /// depends on it.
    /// </summary>
    private struct MinMaxInfo
    {
        public Point Reserved;
        public Point MaxSize;
        public Point MaxPosition;
        public Point MinTrackSize;
        public Point MaxTrackSize;
    }
}
