using SolleTor.Monitor.Contracts;

namespace SolleTor.Keeper.EM.Core;

/// <summary>
/// What happened when the runtime tried to put an alert on the screen.
///
/// This is a separate axis from the alert's <i>kind</i> (snooze, grace,
/// notification, ...): the kind says WHY the alert exists, this says what
/// happened at the moment it should have appeared. Keeping "it was
/// suppressed" out of the kind stops an alert from reporting the importance
/// of a suppressed thing as the fact that something important was
/// suppressed.
///
/// An alert that does not reach the screen is a known gap, never a success.
/// </summary>
public enum PopupOutcome
{
    /// <summary>No surface was requested for this kind of event.</summary>
    NotNeeded,

    /// <summary>Put on the screen.</summary>
    Shown,

    /// <summary>
    /// Wanted, but there was no time to open its window before it
    /// disappeared.
    /// </summary>
    WindowClosed,

    /// <summary>
    /// Wanted, but no user was signed in to receive it. A tray icon
    /// read by zero people is not on the screen.
    /// </summary>
    NotVisible,
}

/// <summary>
/// Records WHAT THE KID ACTUALLY SAW — the surface witness.
///
/// An alert that does not reach the screen is a known risk under time
/// pressure, and recording only the branch that fired left the rest of the
/// story to be reconstructed from a race against the closing window.
/// One <c>alert_popup_*</c> event is written for every popup branch, and one
/// <c>grace_dialog_*</c> event for every confirmation-dialog branch, whether
/// or not the surface appeared. Together they let an RQ be answered from the
/// row alone: did this reach the kid, and if not, why not?
/// </summary>
public static class SurfaceWitness
{
    /// <summary>Wire name for a <see cref="PopupOutcome"/>.</summary>
    public static string Name(PopupOutcome outcome) => outcome switch
    {
        PopupOutcome.NotNeeded => "not_needed",
        PopupOutcome.Shown => "shown",
        PopupOutcome.WindowClosed => "window_closed",
        PopupOutcome.NotVisible => "not_visible",
        _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, null),
    };

    /// <summary>What kind of surface carried the alert — never unknown.</summary>
    public static string FallbackSurface(PopupOutcome popup) =>
        popup switch
        {
            // What the kid actually saw.
            PopupOutcome.Shown => "popup",

            // Neither reached the screen.
            _ => "none",
        };

    /// <summary>
    /// Builds one <c>alert_popup_*</c> row.
    ///
    /// <paramref name="joinKeys"/> are copied into the row verbatim — never
    /// renamed, so player's join rule still sees the keys exactly as the
    /// source wrote them. Keeping the method static and the join keys
    /// injected leaves it callable outside Windows.
    /// </summary>
    public static (string Name, Dictionary<string, object?> Payload) Popup(
        PopupOutcome outcome,
        string title,
        string message,
        bool isError,
        IReadOnlyDictionary<string, object?> joinKeys)
    {
        // Join keys are required. Pass an empty dictionary when there are none.
        ArgumentNullException.ThrowIfNull(joinKeys);

        var payload = new Dictionary<string, object?>
        {
            ["title"] = title,
            ["message"] = message,
            ["is_error"] = isError,
        };
        // Join keys are written after the base fields, so a key named title, message or is_error
        // replaces that value.
        foreach (var (key, value) in joinKeys)
        {
            payload[key] = value;
        }

        // Only a shown popup gets is_visible. Every other outcome gets a reason instead.
        if (outcome == PopupOutcome.Shown)
        {
            payload["is_visible"] = true;
            return ("alert_popup_shown", payload);
        }

        // The reason is the outcome's wire name. NotNeeded is also recorded as not shown.
        payload["reason"] = Name(outcome);
        return ("alert_popup_not_shown", payload);
    }

    /// <summary>
    /// Builds one <c>guidance_popup_*</c> row. Urgent guidance has two
    /// delivery surfaces, so the outcome has to say which one it is about.
    /// </summary>
    public static (string Name, Dictionary<string, object?> Payload) Guidance(
        CompanionGuidanceMessage guidance,
        PopupOutcome popup)
    {
        ArgumentNullException.ThrowIfNull(guidance);

        var payload = new Dictionary<string, object?>
        {
            ["message_id"] = guidance.MessageId,
            ["category"] = guidance.Category,
            ["title"] = guidance.Title,
            ["body"] = guidance.Body,
            ["actions"] = guidance.SuggestedActions,
            ["urgent"] = guidance.Urgent,
            ["popup_outcome"] = Name(popup),
            ["surface"] = popup == PopupOutcome.Shown ? "popup" : "none",
        };

        // The surface and popup_outcome fields are written for both outcomes. A reason is added
        // only when the popup was not shown.
        if (popup == PopupOutcome.Shown)
        {
            return ("guidance_popup_shown", payload);
        }

        payload["reason"] = "nothing_reached_screen";
        return ("guidance_popup_not_shown", payload);
    }

    /// <summary>
    /// Builds one <c>grace_dialog_*</c> row — the device-lock confirmation,
    /// which has its own visibility rule and reaches the kid through no other
    /// surface.
    /// </summary>
    public static (string Name, Dictionary<string, object?> Payload) Grace(
        CompanionDeviceLockCommand command,
        bool dialogVisible,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(command);

        var payload = new Dictionary<string, object?>
        {
            ["command_id"] = command.CommandId,
            ["lock_at_utc"] = command.LockAtUtc,
            ["remaining_seconds"] = Math.Max(0, (int)Math.Ceiling((command.LockAtUtc - nowUtc).TotalSeconds)),
            ["unlock_count"] = command.UnlockCount,
        };

        // Only the visible case names a surface, and it is "dialog", not "popup".
        if (dialogVisible)
        {
            payload["surface"] = "dialog";
            return ("grace_dialog_shown", payload);
        }

        payload["reason"] = "not_visible";
        return ("grace_dialog_not_shown", payload);
    }
}
