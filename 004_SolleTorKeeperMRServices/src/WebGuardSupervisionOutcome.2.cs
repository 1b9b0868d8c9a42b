/*
 * Six outcomes in which NeverArmed is zero, so an unset value reads as NeverArmed.
 */
namespace SolleTor.Keeper.MR.Services;

public enum WebGuardSupervisionOutcome
{
    NeverArmed,
    AwaitingFirstBeat,
    Live,
    JustLaunched,
    HostUnavailable,
    Unsupervised,
}
