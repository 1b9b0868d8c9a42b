/*
 * Gathers scheduled-task records from a dynamic COM scheduler object into a shared list.
 * CollectScheduledTasks walks a folder tree recursively and appends every task it enumerates.
 * AddFamilySafetyScheduledTasks looks up two named tasks directly and merges them by path, so no
 * task ends up listed twice.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Core;
using Microsoft.Win32;

namespace SolleTor.Keeper.Windows;

public sealed partial class WindowsMachineSnapshotProvider : IMachineSnapshotProvider
{
    /// <summary>
    /// Errors from enumerating the starting folder reach the caller; only the child-folder
    /// recursion is guarded.
    /// </summary>
    private static void CollectScheduledTasks(dynamic folder, List<ScheduledTaskInfo> tasks)
    {
        foreach (dynamic task in folder.GetTasks(1))
        {
            tasks.Add(CreateScheduledTaskInfo(task));
        }

        foreach (dynamic childFolder in folder.GetFolders(0))
        {
            try
            {
                // A COMException in one subtree keeps what it already appended, skips the rest of
                // that subtree and lets the sibling folders continue.
                CollectScheduledTasks(childFolder, tasks);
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
            dynamic shellFolder = scheduler.GetFolder("\\Microsoft\\Windows\\Shell");
            foreach (string taskName in new[] { "FamilySafetyMonitor", "FamilySafetyRefreshTask" })
            {
                try
                {
                    dynamic task = shellFolder.GetTask(taskName);
                    // The recursive walk may already hold this task, so it is replaced rather than
                    // added again.
                    UpsertScheduledTask(tasks, CreateScheduledTaskInfo(task));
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
        // Paths match without regard to case, so "\A\B" replaces "\a\b". Only the first match is
        // replaced.
        int existingIndex = tasks.FindIndex(candidate =>
            string.Equals(candidate.Path, task.Path, StringComparison.OrdinalIgnoreCase));

        if (existingIndex >= 0)
        {
            tasks[existingIndex] = task;
            return;
        }

        tasks.Add(task);
    }
}
