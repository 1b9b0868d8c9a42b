/*
 * Outcomes of one attempt to lock the device: nothing done, lock requested, lock already in
 * effect, or failure.
 */
namespace SolleTor.Keeper.MR.Services;

public enum DeviceLockAttempt
{
    None,
    Requested,
    AlreadyInEffect,
    Failed
}
