/*
 * Outcomes of a soft termination check: terminate now, scheduled, pending, or grace period
 * elapsed.
 */
namespace SolleTor.Keeper.MR.Services;

public enum SoftTerminationDecision
{
    TerminateImmediately,
    Scheduled,
    Pending,
    GraceElapsed
}
