namespace SolleTor.Keeper.EM.Core;

/// <summary>
/// Puts the SolleTor clock into the tray.
///
/// On a home PC this can be necessary rather than cosmetic: with no tray
/// icon there is no taskbar-free route to the parent controls. The icon is
/// also the entrypoint that brings back the guidance alerts the runtime
/// dismissed, and a transient creation failure at session start must not
/// leave the session that way.
///
/// When the tray never comes up, the failure goes to the transaction stream
/// (<c>em_fail</c>) rather than being swallowed. An invisible EM is a silence
/// the player would otherwise only ever see as <c>NULL</c>; it still has to
/// let the counter keep running while the tray is away.
/// </summary>
public static class TrayIconCreator
{
    /// <summary>
    /// How many times to try before giving up.
    /// 24 attempts at <see cref="RetryDelay"/> spreads over two minutes, early
    /// in the session, which covers the shell starting up. Past that, retrying
    /// would keep the keeper pinging the session host long after the tray
    /// has stopped being restored.
    /// </summary>
    public const int MaxAttempts = 24;

    /// <summary>Gap between attempts.</summary>
    public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Make tray-icon creation ride out a shell that is not quite alive when a
    /// session starts.
    ///
    /// The scheduled task launches the session keeper at logon, and under
    /// time pressure at that instant the tray machinery can transiently fail
    /// to create the icon. Creating it once and giving up left the kid with no
    /// way back to the guidance queue, because the tray icon is its only
    /// entrypoint for those alerts.
    ///
    /// Retries pause first, so a shell that was never coming back cannot keep
    /// the keeper pinging the session host for the whole session. <paramref name="shouldContinue"/>
    /// is how that is enforced: it is checked before every attempt, so a runtime
    /// that stopped is not waited out.
    ///
    /// Returns true once an icon exists, false once the attempt count is spent.
    /// <paramref name="onAttemptFailed"/> is told about every failure and the
    /// attempt number: giving up here is what turns an invisible EM from a silent risk
    /// into a diagnosable one.
    ///
    /// Static and delegate-driven so the retry loop is testable off Windows
    /// without a device icon or a message loop.
    /// </summary>
    public static async Task<TrayIconCreateOutcome> CreateAsync(
        Action create,
        Func<TimeSpan, Task> delay,
        Func<bool> shouldContinue,
        Action<int, Exception> onAttemptFailed,
        int maxAttempts = MaxAttempts)
    {
        // Attempts count from 1. A maxAttempts of zero or less returns Exhausted without ever
        // calling create.
        var attempt = 1;
        while (attempt <= maxAttempts)
        {
            // Re-evaluated every pass: the answer can change while we wait.
            if (!shouldContinue())
            {
                return TrayIconCreateOutcome.Abandoned;
            }

            try
            {
                create();
                return TrayIconCreateOutcome.Created;
            }
            catch (Exception ex)
            {
                // The failure is reported before the wait, so the callback sees each attempt
                // number as it happens.
                onAttemptFailed(attempt, ex);

                // Do not wait after the final attempt, or a session that never
                // gets a shell keeps a thread asleep for nothing.
                if (attempt < maxAttempts)
                {
                    // With 24 attempts there are 23 waits of 5 s, about 115 s in total before
                    // Exhausted.
                    await delay(RetryDelay);
                }
            }

            attempt++;
        }

        return TrayIconCreateOutcome.Exhausted;
    }
}

/// <summary>How <see cref="TrayIconCreator.CreateAsync"/> ended.</summary>
public enum TrayIconCreateOutcome
{
    /// <summary>The icon exists and is in the tray.</summary>
    Created,

    /// <summary>The runtime shut down first; no icon will ever need removing.</summary>
    Abandoned,

    /// <summary>Every attempt failed and the session runs without a tray icon.</summary>
    Exhausted,
}
