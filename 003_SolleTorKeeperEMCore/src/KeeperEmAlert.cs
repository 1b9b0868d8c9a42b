/*
 * An alert's text and kind, plus an optional lock command or notification carrying remaining
 * seconds.
 */
using SolleTor.Monitor.Contracts;

namespace SolleTor.Keeper.EM.Core;

public sealed record KeeperEmAlert(
    string Kind,
    string Title,
    string Message,
    CompanionDeviceLockCommand? DeviceLockCommand = null,
    CompanionNotification? Notification = null);
