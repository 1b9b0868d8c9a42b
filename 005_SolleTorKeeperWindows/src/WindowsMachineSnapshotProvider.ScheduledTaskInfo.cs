/*
 * Maps a late-bound scheduled-task object onto a ScheduledTaskInfo, turning null names, paths,
 * user IDs and run levels into empty strings and passing state, command line, hidden flag and
 * triggers to helper readers.
 */
using System.Management;
using System.Security.Principal;
using System.ServiceProcess;
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Core;
using Microsoft.Win32;

namespace SolleTor.Keeper.Windows;

public sealed partial class WindowsMachineSnapshotProvider : IMachineSnapshotProvider
{
    private static ScheduledTaskInfo CreateScheduledTaskInfo(dynamic task)
    {
        // IsEnabled is true only when Enabled holds an actual bool true; a null or non-bool value,
        // such as an integer 1, yields false.
        return new ScheduledTaskInfo
        {
            Name = task.Name?.ToString() ?? string.Empty,
            Path = task.Path?.ToString() ?? string.Empty,
            IsEnabled = task.Enabled is bool enabled && enabled,
            State = ConvertTaskState(task.State),
            RunAsUser = task.Definition?.Principal?.UserId?.ToString() ?? string.Empty,
            RunLevel = task.Definition?.Principal?.RunLevel?.ToString() ?? string.Empty,
            CommandLine = ReadTaskCommandLine(task),
            IsHidden = ReadTaskHidden(task),
            Triggers = ReadTaskTriggers(task)
        };
    }
}
