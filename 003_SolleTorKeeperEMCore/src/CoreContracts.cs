using SolleTor.Monitor.Abstractions;

namespace SolleTor.Keeper.EM.Core;

/// <summary>
/// Receives everything the runtime wants on screen. Each call is awaited in turn, so a slow sink
/// delays the alerts and commands that follow it in the same snapshot.
/// </summary>
public interface IKeeperEmAlertSink
{
    Task ShowAsync(KeeperEmAlert alert, CancellationToken cancellationToken);
    /// <summary>
    /// Guidance goes to its own method as the raw message, not through the alert mapping.
    /// </summary>
    Task ShowGuidanceAsync(SolleTor.Monitor.Contracts.CompanionGuidanceMessage guidance, CancellationToken cancellationToken);
}

/// <summary>
/// Where a child reads the full privacy policy.
///
/// One place for the address, because the tray item that points at it and any
/// wording that tells a child where to go has to say the same place — and the
/// policy is what the Keeper's collection notice tells them to read.
/// </summary>
public static class PrivacyPolicyLink
{
    /// <summary>Label of the tray item that opens the policy.</summary>
    public const string Label = "Privacy policy";

    /// <summary>The policy itself, served over https.</summary>
    public const string Url = "https://www.timekeeper-vendor.example/privacy";
}
