namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Keeps the web visits the companion reports, for remote sync to pass on. Program.cs registers
/// it, but no code of the service calls it yet, so it has no members.
/// </summary>
public sealed class WebVisitObservationStore
{
}
