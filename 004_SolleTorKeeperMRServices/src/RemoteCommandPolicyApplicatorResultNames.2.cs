/*
 * Four lowercase result-name strings, shared as compile-time constants for command application
 * outcomes.
 */
namespace SolleTor.Keeper.MR.Services;

internal static class RemoteCommandPolicyApplicatorResultNames
{
    public const string Applied = "applied";
    public const string Failed = "failed";
    public const string Ignored = "ignored";
    public const string Rejected = "rejected";
}
