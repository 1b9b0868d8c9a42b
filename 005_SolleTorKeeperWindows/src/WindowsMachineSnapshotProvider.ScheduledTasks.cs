/*
 * Gathers scheduled-task entries through a COM task scheduler. One routine walks a folder tree
 * recursively and appends an entry per task; another fetches two named tasks from the Shell folder
 * and merges them in by path. COM failures are swallowed, so one unreadable folder or task leaves
 * the rest of the list intact.
 */
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.DeviceIdentity;
using SolleTor.Keeper.Core;

namespace SolleTor.Keeper.Windows;

public sealed partial class WindowsMachineSnapshotProvider : IMachineSnapshotProvider
{
    private static void CollectScheduledTasks(dynamic folder, List<ScheduledTaskInfo> tasks)
    {
        foreach (dynamic task in folder.GetTasks(1))
            tasks.Add(CreateScheduledTaskInfo(task));

        foreach (dynamic child in folder.GetFolders(0))
        {
            // A failing subfolder drops only the rest of its own subtree, and entries already
            // appended from it stay in the list.
            try
            {
                CollectScheduledTasks(child, tasks);
            }
            catch (COMException)
            {
            }
        }
    }

    private static void AddFamilySafetyScheduledTasks(dynamic scheduler, List<ScheduledTaskInfo> tasks)
    {
        try
        {
            // If this folder cannot be opened, neither task is looked up and the list is left
            // unchanged.
            dynamic folder = scheduler.GetFolder("\\Microsoft\\Windows\\Shell");
            foreach (string taskName in new[] { "FamilySafetyMonitor", "FamilySafetyRefreshTask" })
            {
                try
                {
                    UpsertScheduledTask(tasks, CreateScheduledTaskInfo(folder.GetTask(taskName)));
                }
                catch (COMException)
                {
                }
            }
        }
        catch (COMException)
        {
        }
    }

    private static void UpsertScheduledTask(List<ScheduledTaskInfo> tasks, ScheduledTaskInfo task)
    {
        // Paths match ignoring case, so a task already collected under a differently cased path is
        // replaced rather than listed twice.
        int index = tasks.FindIndex(candidate => string.Equals(candidate.Path, task.Path, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
            tasks[index] = task;
        else
            tasks.Add(task);
    }
}
