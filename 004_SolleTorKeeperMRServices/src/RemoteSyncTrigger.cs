namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Would wake the remote sync worker before its next scheduled pass. Program.cs registers it, but
/// no code of the service asks for a sync yet, so it has no members.
/// </summary>
public sealed class RemoteSyncTrigger
{
}
