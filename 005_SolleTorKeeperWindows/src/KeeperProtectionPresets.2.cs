namespace SolleTor.Keeper.Windows;

/// <summary>
/// Pure planning for the simple protection-level presets: from a
/// level and whether Chrome/Brave are already installed, which
/// browsers may open and whether the offline recovery environment
/// is skipped. The plan is applied as ordinary Keeper configuration
/// writes.
///
/// A browser is only allowed when it is actually installed.
/// </summary>
public sealed record KeeperProtectionPlan
{
    /// <summary>
    /// The level only affects DisableRecoveryEnvironment. The browser flags come straight from what
    /// is installed.
    /// </summary>
    public required KeeperProtectionLevel Level { get; init; }

    public required bool AllowChrome { get; init; }

    public required bool AllowBrave { get; init; }

    /// <summary>
    /// True when the offline recovery environment should be
    /// skipped: only at the Maximum level.
    /// </summary>
    public bool DisableRecoveryEnvironment => Level == KeeperProtectionLevel.Maximum;

    /// <summary>
    /// Chromium browsers the child may open under this plan, in
    /// a stable order: Chrome first, then Brave.
    /// </summary>
    public IReadOnlyList<string> AllowedBrowserIds
    {
        get
        {
            // A new list is built on every read, so callers cannot change the plan through it. If
            // neither browser is installed, the list is empty.
            List<string> browsers = [];
            if (AllowChrome)
            {
                browsers.Add("chrome");
            }

            if (AllowBrave)
            {
                browsers.Add("brave");
            }

            return browsers;
        }
    }
}

public static class KeeperProtectionPresets
{
    /// <summary>
    /// The level does not change which browsers are allowed. Only whether each one is installed
    /// decides that.
    /// </summary>
    public static KeeperProtectionPlan Build(
        KeeperProtectionLevel level,
        bool chromeInstalled,
        bool braveInstalled)
    {
        // Installed browsers are allowed at every level.
        return new KeeperProtectionPlan
        {
            Level = level,
            AllowChrome = chromeInstalled,
            AllowBrave = braveInstalled,
        };
    }

    /// <summary>
    /// Writes a plan as ordinary Keeper configuration: tamper
    /// protection, child admin prevention, the process guard,
    /// the browser allow-list, automatic repair and the system
    /// time safeguard.
    /// </summary>
    public static void ApplyConfiguration(KeeperProtectionPlan plan)
    {
        // Every switch here is set to a fixed value, so applying any plan overwrites whatever was
        // set by hand before.
        CompanionConfiguration.SetTamperProofingEnabled(true);
        // Every protection preset enables admin prevention.
        CompanionConfiguration.SetChildAdminPreventionEnabled(true);

        CompanionConfiguration.SetChildProcessExecutionGuardEnabled(true);
        CompanionConfiguration.SetChildHighRiskExecutableBlockEnabled(true);
        CompanionConfiguration.SetChildBrowserLimitEnabled(true);

        // Unknown-path block OFF: people install apps off the Start Menu
        // all the time, and turning this on would block them until the
        // new paths are known.
        CompanionConfiguration.SetChildUnknownPathExecutableBlockEnabled(false);

        // This is the only plan-dependent write. An empty list is written when no allowed browser
        // is installed. The recovery-environment flag is not written here.
        CompanionConfiguration.SetChildAllowedBrowserIds(plan.AllowedBrowserIds);

        // Automatic repair: all protection presets turn these switches on.
        CompanionConfiguration.SetServiceAutoStartEnforcementEnabled(true);
        CompanionConfiguration.SetSystemIntegrityAutoRepairEnabled(true);

        // The time-zone safeguard is turned on by every preset as well.
        CompanionConfiguration.SetSystemTimeSafeguardEnabled(true);
    }
}
