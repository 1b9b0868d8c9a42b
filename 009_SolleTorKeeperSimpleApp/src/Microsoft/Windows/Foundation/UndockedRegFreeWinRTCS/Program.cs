/*
 * Declares a P/Invoke import of WindowsAppRuntime_EnsureIsLoaded from
 * Microsoft.WindowsAppRuntime.dll, handing its int result straight back to the caller.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.Windows.AppNotifications;
using WinRT;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal static class NativeMethods
{
    [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
}
