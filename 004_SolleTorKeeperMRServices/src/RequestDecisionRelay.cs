namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Passes the parent's answer to a child's request back to the child. Program.cs registers it,
/// but no code of the service calls it yet, so it has no members.
/// </summary>
public sealed class RequestDecisionRelay
{
}
