/*
 * Progress of a machine snapshot, as a whole percentage with a status text.
 */
namespace SolleTor.Keeper.Core;

public sealed record MachineSnapshotProgress(int PercentComplete, string StatusText);
