using System.Diagnostics;
using System.Text;

namespace SolleTor.Keeper.Windows;

/// <summary>
/// Registers and removes the setup hand-off logon task
/// (<see cref="KeeperParentHandoffLogic.HandoffTaskName"/>) with schtasks.exe. Off Windows both
/// calls do nothing.
/// </summary>
public sealed class WindowsHandoffTaskScheduler : IKeeperSetupHandoffTaskScheduler
{
    public void ScheduleForParent(string parentSid, string executablePath)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var xml = KeeperParentHandoffLogic.BuildLogonTaskXml(parentSid, executablePath);
        var xmlPath = Path.Combine(Path.GetTempPath(), $"solletor-handoff-{Guid.NewGuid():N}.xml");
        try
        {
            // The task XML declares UTF-16, so the file is written in that encoding.
            File.WriteAllText(xmlPath, xml, Encoding.Unicode);
            var (exitCode, output) = RunSchtasks("/Create", "/TN", KeeperParentHandoffLogic.HandoffTaskName, "/XML", xmlPath, "/F");
            if (exitCode != 0)
            {
                throw new InvalidOperationException($"The sign-in task for the parent could not be created: {output}");
            }
        }
        finally
        {
            File.Delete(xmlPath);
        }
    }

    /// <summary>Removes the task; a task that is not there counts as removed.</summary>
    public void Remove()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // schtasks exits with 1 for any error, so a missing task is told apart by asking for it first.
        if (RunSchtasks("/Query", "/TN", KeeperParentHandoffLogic.HandoffTaskName).ExitCode != 0)
        {
            return;
        }

        var (exitCode, output) = RunSchtasks("/Delete", "/TN", KeeperParentHandoffLogic.HandoffTaskName, "/F");
        if (exitCode != 0)
        {
            throw new InvalidOperationException($"The sign-in task for the parent could not be removed: {output}");
        }
    }

    private static (int ExitCode, string Output) RunSchtasks(params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, (output + error.Result).Trim());
    }
}
