/*
 * Maps a dynamically typed scheduled-task object into a ScheduledTaskInfo, turning a missing name,
 * path, principal user or run level into an empty string and passing state, command line, hidden
 * flag and triggers to helper readers.
 */
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Core;
using SolleTor.Keeper.Core.Contracts;
using SolleTor.Keeper.Core.Security;
using SolleTor.Keeper.DeviceIdentity;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;

namespace SolleTor.Keeper.Windows;

public sealed partial class WindowsMachineSnapshotProvider : IMachineSnapshotProvider
{
    private static ScheduledTaskInfo CreateScheduledTaskInfo(dynamic task)
    {
        // IsEnabled is true only when Enabled is an actual boolean true; null or any non-boolean
        // value gives false.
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
