namespace SolleTor.Keeper.Windows;

/// <summary>
/// What a protection level actually switches on. Recovery is a hard product
/// rule rather than an escape hatch, so it has no per-device override.
/// </summary>
public sealed record KeeperProtectionPlan
{
    public required KeeperProtectionLevel Level { get; init; }

    public required bool AllowChrome { get; init; }

    public required bool AllowBrave { get; init; }

    /// <summary>Whether the Windows recovery environment is switched off.</summary>
    public bool DisableRecoveryEnvironment => Level == KeeperProtectionLevel.Maximum;

    /// <summary>
    /// The browser names this protection level permits, Chrome before Brave.
    /// </summary>
    public IReadOnlyList<string> AllowedBrowserIds
    {
        // A new list is built on every read, so callers may not rely on getting the same instance
        // twice.
        get
        {
            var allowed = new List<string>();
            if (AllowChrome)
            {
                allowed.Add(ChildBrowserLimitPolicy.GoogleChromeBrowserId);
            }

            if (AllowBrave)
            {
                allowed.Add(ChildBrowserLimitPolicy.BraveBrowserId);
            }

            return allowed;
        }
    }
}
