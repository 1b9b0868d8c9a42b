/*
 * Gives the window the first icon embedded in the running executable, and leaves the window
 * unchanged when the path or the icon cannot be found.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Xaml;

namespace SolleTor.UI;

public static class WindowBranding
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint ExtractIcon(nint instanceHandle, string executableFileName, int iconIndex);

    public static void ApplyAppIcon(Window window)
    {
        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(executablePath))
        {
            return;
        }

        var iconHandle = ExtractIcon(nint.Zero, executablePath, 0);
        // ExtractIcon returns 1 when the file is not an executable or icon file, and zero when the
        // file has no icon.
        if (iconHandle == nint.Zero || iconHandle == new nint(1))
        {
            return;
        }

        window.AppWindow.SetIcon(Win32Interop.GetIconIdFromIcon(iconHandle));
    }
}
