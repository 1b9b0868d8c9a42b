/*
 * Reads details of Task Scheduler COM task objects through dynamic late binding and turns the
 * hidden flag, the triggers and the numeric trigger types and states into display text. Both
 * readers catch COMException and return false or an empty list instead of letting the exception
 * escape. Both converters map known codes to labels and pass unknown codes through as their own
 * text.
 */
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Security.Principal;
using SolleTor.Keeper.Core;

namespace SolleTor.Keeper.Windows;

public sealed partial class WindowsMachineSnapshotProvider : IMachineSnapshotProvider
{
    private static bool ReadTaskHidden(dynamic task)
    {
        try
        {
            object? hidden = task.Definition?.Settings?.Hidden;
            // A null or non-bool value counts as not hidden.
            return hidden is bool isHidden && isHidden;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return false;
        }
    }

    private static List<string> ReadTaskTriggers(dynamic task)
    {
        try
        {
            dynamic triggers = task.Definition.Triggers;
            var result = new List<string>();
            // The COM trigger collection is indexed from 1, so the loop runs from 1 through Count
            // inclusive.
            for (int index = 1; index <= (int)triggers.Count; index++)
            {
                dynamic trigger = triggers[index];
                string triggerType = ConvertTaskTriggerType(trigger.Type);
                object? boundary = trigger.StartBoundary;
                string boundaryText = boundary?.ToString() ?? string.Empty;
                // A trigger with a start boundary gives text like "Daily (<boundary>)"; a blank
                // boundary gives just the type label.
                result.Add(string.IsNullOrWhiteSpace(boundaryText) ? triggerType : $"{triggerType} ({boundaryText})");
            }

            return result;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return [];
        }
    }

    private static string ConvertTaskTriggerType(object? rawType)
    {
        dynamic value = rawType;
        // The value is matched as a string, so any numeric type matches. For example, 9 gives
        // "Logon", 10 falls through and returns "10", and null gives an empty string.
        return (string?)(value?.ToString() ?? string.Empty) switch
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
            _ => value?.ToString() ?? string.Empty,
        };
    }

    private static string ConvertTaskState(object? rawState)
    {
        dynamic value = rawState;
        // The same string matching applies here; for example, 4 gives "Running".
        return (string?)(value?.ToString() ?? string.Empty) switch
        {
            "0" => "Unknown",
            "1" => "Disabled",
            "2" => "Queued",
            "3" => "Ready",
            "4" => "Running",
            _ => value?.ToString() ?? string.Empty,
        };
    }
}
