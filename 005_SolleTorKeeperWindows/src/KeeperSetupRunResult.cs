/*
 * Setup run outcome: success, failing stage, message, optional error code and written policy
 * entries.
 */
using SolleTor.Configuration.Abstractions;

namespace SolleTor.Keeper.Windows;

public sealed record KeeperSetupRunResult(
    bool Succeeded,
    string? FailedStage,
    string? Message,
    int? ErrorCode = null,
    IReadOnlyList<ManagedPolicyEntry>? WebGuardWritten = null);
