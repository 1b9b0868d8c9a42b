/*
 * Carries whether a foreground observation was accepted, plus a message.
 */
namespace SolleTor.Keeper.MR.Services;

public sealed record ForegroundObservationResult(
    bool Accepted,
    string Message);
