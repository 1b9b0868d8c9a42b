/*
 * Outcome of a managed-browser policy write: whether it succeeded, how many entries were written
 * before any failure, and whether administrator rights were missing.
 */
namespace SolleTor.Configuration.Abstractions;

public sealed record ManagedBrowserPolicyApplyResult(
    bool Succeeded,
    int Written,
    bool AdminRequired,
    string? Error)
{
    /// <summary>Registry is not writable on this platform.</summary>
    public static ManagedBrowserPolicyApplyResult NotWindows { get; } = new(
        Succeeded: false,
        Written: 0,
        AdminRequired: false,
        Error: "Managed-browser policy can only be applied on Windows.");
}
