/*
 * Possible results of supervising WebGuard, from never armed or awaiting a first beat through
 * live, just launched, host unavailable, or unsupervised.
 */
namespace SolleTor.Keeper.MR.Services;

public enum WebGuardSupervisionOutcome
{
    NeverArmed,
    AwaitingFirstBeat,
    Live,
    JustLaunched,
    HostUnavailable,
    Unsupervised
}
