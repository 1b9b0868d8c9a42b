/*
 * Sets a WinUI window's icon from the first icon embedded in the running executable, and leaves
 * the window's icon unchanged when none can be extracted.
 */
using static Microsoft.UI.Win32Interop;

namespace SolleTor.UI;

public static class WindowBranding
{
    [System.Runtime.InteropServices.DllImport(
        "shell32.dll",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode,
        SetLastError = true)]
    private static extern nint ExtractIcon(
        nint instanceHandle,
        string executableFileName,
        int iconIndex);

    /// <summary>
    /// Applies the executable's first embedded icon to a WinUI window and
    /// taskbar button.
    /// </summary>
    public static void ApplyAppIcon(Microsoft.UI.Xaml.Window window)
    {
        nint iconHandle = ExtractAppIconHandle();
        if (iconHandle == nint.Zero)
        {
            return;
        }

        Microsoft.UI.IconId iconId = GetIconIdFromIcon(iconHandle);
        window.AppWindow.SetIcon(iconId);
    }

    /// <summary>
    /// Extracts the running executable's first embedded icon.
    /// </summary>
    public static nint ExtractAppIconHandle()
    {
        string? executablePath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(executablePath))
        {
            return nint.Zero;
        }

        // ExtractIcon returns 1 when the file is not an executable, DLL or icon file, and zero
        // when it has no icon at that index. Both become zero, which ApplyAppIcon treats as no
        // icon.
        nint iconHandle = ExtractIcon(nint.Zero, executablePath, 0);
        return iconHandle == nint.Zero || iconHandle == new nint(1)
            ? nint.Zero
            : iconHandle;
    }
}
