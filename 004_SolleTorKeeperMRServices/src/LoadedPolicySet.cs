/*
 * Bundles a policy file document with a policy snapshot; both required.
 */
using SolleTor.Keeper.MR.Models;

namespace SolleTor.Keeper.MR.Services;

public sealed class LoadedPolicySet
{
    public required PolicyFileDocument Document { get; init; }
    public required PolicySnapshot Snapshot { get; init; }
}
