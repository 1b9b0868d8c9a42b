/*
 * Liveness transition observed for WebGuard: none, newly armed, or recovered.
 */
namespace SolleTor.Keeper.MR.Services;

public enum WebGuardLivenessEdge
{
    None,
    Armed,
    Recovered
}
