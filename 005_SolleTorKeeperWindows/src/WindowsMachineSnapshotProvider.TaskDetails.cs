/*
 * Reads details of a task object through dynamic COM late binding: whether it is hidden, a
 * readable label for each trigger, and readable names for numeric trigger types and states. Each
 * reader catches COMException and returns a default (false or an empty list), so a COM failure
 * does not propagate.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SolleTor.Keeper.Core;

namespace SolleTor.Keeper.Windows;

public sealed partial class WindowsMachineSnapshotProvider : IMachineSnapshotProvider
{
    private static bool ReadTaskHidden(dynamic task)
    {
        try
        {
            // If Definition or Settings is null, the chain yields null, which fails the bool
            // pattern and returns false.
            object? hidden = task.Definition?.Settings?.Hidden;
            return hidden is bool isHidden && isHidden;
        }
        catch (COMException)
        {
            return false;
        }
    }

    private static List<string> ReadTaskTriggers(dynamic task)
    {
        try
        {
            dynamic triggers = task.Definition.Triggers;
            List<string> values = [];

            // The collection is indexed from 1, so the loop runs to Count inclusive.
            for (int index = 1; index <= (int)triggers.Count; index++)
            {
                dynamic trigger = triggers[index];
                object typeValue = ConvertTaskTriggerType(trigger.Type);
                object startBoundaryValue = trigger.StartBoundary;
                string startBoundary = startBoundaryValue?.ToString() ?? string.Empty;

                // A raw type of 8 with no start boundary gives "Startup"; a raw type of 2 with a
                // boundary gives "Daily (boundary)".
                if (string.IsNullOrWhiteSpace(startBoundary))
                {
                    values.Add(typeValue.ToString() ?? string.Empty);
                }
                else
                {
                    values.Add($"{typeValue} ({startBoundary})");
                }
            }

            return values;
        }
        catch (COMException)
        {
            // A failure partway through also discards the triggers already collected.
            return [];
        }
    }

    private static string ConvertTaskTriggerType(object rawType)
    {
        string? kind = rawType?.ToString();
        // Unmatched codes pass through as text, so "10" returns "10", and null returns an empty
        // string.
        return kind switch
        {
            "1" => "One time",
            "2" => "Daily",
            "3" => "Weekly",
            "4" => "Monthly",
            "5" => "Monthly day-of-week",
            "6" => "Idle",
            "7" => "Registration",
            "8" => "Startup",
            "9" => "Logon",
            "0" => "Event",
            "11" => "Session state",
            "12" => "Custom",
            _ => (rawType?.ToString() ?? string.Empty)
        };
    }

    private static string ConvertTaskState(object rawState)
    {
        string? state = rawState?.ToString();
        return state switch
        {
            "0" => "Unknown",
            "1" => "Disabled",
            "2" => "Queued",
            "3" => "Ready",
            "4" => "Running",
            _ => (rawState?.ToString() ?? string.Empty)
        };
    }
}
