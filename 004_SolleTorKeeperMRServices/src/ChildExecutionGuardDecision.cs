/*
 * Immutable result of one child-execution check: whether the process is blocked, its normalized
 * image path, a reason code, and a message that Allow always leaves empty.
 */
namespace SolleTor.Keeper.MR.Services;

public readonly record struct ChildExecutionGuardDecision(
    bool IsBlocked,
    string NormalizedPath,
    string ReasonCode,
    string Message)
{
    public static ChildExecutionGuardDecision Allow(string normalizedPath, string reasonCode)
    {
        return new ChildExecutionGuardDecision(false, normalizedPath, reasonCode, string.Empty);
    }

    public static ChildExecutionGuardDecision Block(string normalizedPath, string reasonCode, string message)
    {
        return new ChildExecutionGuardDecision(true, normalizedPath, reasonCode, message);
    }
}
