/*
 * Four outcomes in which TerminateImmediately is zero, so it is the default value.
 */
namespace SolleTor.Keeper.MR.Services;

public enum SoftTerminationDecision
{
    TerminateImmediately,
    Scheduled,
    Pending,
    GraceElapsed,
}
