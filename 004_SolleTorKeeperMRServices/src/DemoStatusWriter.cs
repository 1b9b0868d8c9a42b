namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Writes the per-user status report of the demo commands (DemoStatusDocument). Program.cs
/// registers it, but no code of the service calls it yet, so it has no members.
/// </summary>
public sealed class DemoStatusWriter
{
}
