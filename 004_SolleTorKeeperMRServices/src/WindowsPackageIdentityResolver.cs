using System.Runtime.InteropServices;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Reads a packaged (Store/MSIX) app's identity from its process: the package family name and the
/// Application User Model ID. An unpackaged program gets both null; a process that cannot be
/// opened throws InvalidOperationException.
/// </summary>
public sealed class WindowsPackageIdentityResolver : IProcessPackageIdentityResolver
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const int ErrorSuccess = 0;
    private const int ErrorInsufficientBuffer = 122;

    private delegate int PackageStringReader(IntPtr process, ref uint length, char[]? buffer);

    public ProcessPackageIdentity Resolve(int processId)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == IntPtr.Zero)
        {
            throw new InvalidOperationException($"Process {processId} cannot be opened (Win32 error {Marshal.GetLastWin32Error()}).");
        }

        try
        {
            return new ProcessPackageIdentity(Read(GetPackageFamilyName, process), Read(GetApplicationUserModelId, process));
        }
        finally
        {
            CloseHandle(process);
        }
    }

    /// <summary>
    /// Asks once for the length, then for the text; any other answer (no package, no application)
    /// is null.
    /// </summary>
    private static string? Read(PackageStringReader reader, IntPtr process)
    {
        uint length = 0;
        if (reader(process, ref length, null) != ErrorInsufficientBuffer)
        {
            return null;
        }

        var buffer = new char[length];
        return reader(process, ref length, buffer) == ErrorSuccess ? new string(buffer, 0, (int)length - 1) : null;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetPackageFamilyName(IntPtr process, ref uint length, [Out] char[]? buffer);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetApplicationUserModelId(IntPtr process, ref uint length, [Out] char[]? buffer);
}
