/*
 * WebGuard liveness state: never armed, live, awaiting a first beat, or silent.
 */
namespace SolleTor.Keeper.MR.Services;

public enum WebGuardLivenessStatus
{
    NeverArmed,
    Live,
    AwaitingFirstBeat,
    Silent
}
