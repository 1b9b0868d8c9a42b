#nullable enable
namespace SolleTor.Configuration.Abstractions;

/// <summary>Outcome of a (best-effort) apply of the managed-browser policy.</summary>
/// <param name="Succeeded">Whether the whole write completed.</param>
/// <param name="Written">How many of the managed values were processed before success/failure.</param>
/// <param name="AdminRequired">Whether the failure indicates missing elevation (UI hint to run as admin).</param>
/// <param name="Error">The fault message when not succeeded.</param>
public sealed record ManagedBrowserPolicyApplyResult(bool Succeeded, int Written, bool AdminRequired, string? Error)
{
    /// <summary>
    /// Shared instance for non-Windows hosts: nothing written and no elevation hint.
    /// </summary>
    public static ManagedBrowserPolicyApplyResult NotWindows { get; } =
        new(false, 0, false, "Managed-browser policy can only be applied on Windows.");
}
