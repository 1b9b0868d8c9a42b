namespace SolleTor.Keeper.Windows;

/// <summary>The setup wizard's numbered steps, by the names <see cref="KeeperSetupState.WizardStep"/> saves.</summary>
public static class KeeperSetupWizardSteps
{
    public static IReadOnlyList<string> Order { get; } =
        ["welcome", "admins", "kids", "web-monitoring", "timezone", "level", "done"];

    /// <summary>The saved step's position; an empty or unknown name starts at the first step.</summary>
    public static int ResolveIndex(KeeperSetupState state) =>
        Math.Max(0, Order.ToList().IndexOf(state.WizardStep));
}
