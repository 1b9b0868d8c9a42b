/*
 * Holds the policy core schema version as the unsigned value 1.
 */
namespace SolleTor.Keeper.MR.Services;

internal static class PolicyCoreSchema
{
    public const uint Version = 1u;
}
