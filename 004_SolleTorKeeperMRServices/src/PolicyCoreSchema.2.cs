namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// The <c>policy.core.v&lt;N&gt;</c> payload-shape marker.
/// </summary>
internal static class PolicyCoreSchema
{
    /// <summary>
    /// Version is the N in policy.core.v&amp;lt;N&amp;gt;; payload shape changes go with it.
    /// </summary>
    public const uint Version = 1;
}
