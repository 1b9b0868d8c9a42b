namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// The Windows accounts this Keeper has seen before (Monitoring:SeenLocalAccountStateFilePath),
/// for new-account discovery. Program.cs registers it, but no code of the service calls it yet,
/// so it has no members.
/// </summary>
public sealed class SeenLocalAccountStore
{
}
