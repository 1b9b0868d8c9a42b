/*
 * A three-state result in which Unknown is zero, so an unset value reads as Unknown.
 */
namespace SolleTor.Keeper.MR.Services;

public enum ProcessLiveness
{
    Unknown,
    Running,
    Exited,
}
