/*
 * Immutable per-user record pairing a policy-core status snapshot with session flags and a device
 * lock command.
 */
using SolleTor.Monitor.Abstractions;
using SolleTor.Monitor.Contracts;

namespace SolleTor.Keeper.MR.Services;

public sealed record DemoSubjectStatus(
    string UserSid,
    PolicyCoreStatusSnapshot Status,
    bool HasSession,
    int SessionId,
    bool IsSessionUnlocked,
    bool IsSessionKnownLocked,
    CompanionDeviceLockCommand Command);
