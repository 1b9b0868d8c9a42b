/*
 * Turns a protection level and the detected Chrome and Brave installs into a plan, then writes
 * that plan into the companion configuration as a fixed set of guard switches plus the plan's
 * allowed browser list.
 */
namespace SolleTor.Keeper.Windows;

public static class KeeperProtectionPresets
{
    /// <summary>
    /// Only copies its inputs into the plan.
    /// </summary>
    public static KeeperProtectionPlan Build(KeeperProtectionLevel level, bool chromeInstalled, bool braveInstalled)
    {
        return new KeeperProtectionPlan
        {
            Level = level,
            AllowChrome = chromeInstalled,
            AllowBrave = braveInstalled,
        };
    }

    public static void ApplyConfiguration(KeeperProtectionPlan plan)
    {
        CompanionConfiguration.SetTamperProofingEnabled(true);
        CompanionConfiguration.SetChildAdminPreventionEnabled(true);
        CompanionConfiguration.SetChildProcessExecutionGuardEnabled(true);
        CompanionConfiguration.SetChildHighRiskExecutableBlockEnabled(true);
        CompanionConfiguration.SetChildBrowserLimitEnabled(true);
        // The single switch turned off here; every other switch this method sets is on whatever
        // the plan says.
        CompanionConfiguration.SetChildUnknownPathExecutableBlockEnabled(false);
        // The only setting taken from the plan.
        CompanionConfiguration.SetChildAllowedBrowserIds(plan.AllowedBrowserIds);
        CompanionConfiguration.SetServiceAutoStartEnforcementEnabled(true);
        CompanionConfiguration.SetSystemIntegrityAutoRepairEnabled(true);
        CompanionConfiguration.SetSystemTimeSafeguardEnabled(true);
    }
}
