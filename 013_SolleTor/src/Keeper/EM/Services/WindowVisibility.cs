using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace SolleTor.Keeper.EM.Services;

/// <summary>
/// Whether a window is really on the screen: shown, not minimized and not cloaked (a cloaked
/// window is, for example, on another virtual desktop).
/// </summary>
public static class WindowVisibility
{
    private const int DwmwaCloaked = 14;

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindowVisible(nint windowHandle);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(nint windowHandle);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint windowHandle, int attribute, out int value, int size);

    public static bool IsVisible(Window window)
    {
        var windowHandle = WindowNative.GetWindowHandle(window);
        if (windowHandle == nint.Zero || !IsWindowVisible(windowHandle) || IsIconic(windowHandle))
        {
            return false;
        }

        return DwmGetWindowAttribute(windowHandle, DwmwaCloaked, out var cloaked, sizeof(int)) != 0 || cloaked == 0;
    }
}
