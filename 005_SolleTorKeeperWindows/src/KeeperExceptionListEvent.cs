/*
 * Value record for one exception-list event: date, blocked name, logon name and two process ids.
 */
namespace SolleTor.Keeper.Windows;

internal readonly record struct KeeperExceptionListEvent(
    DateOnly EventDate,
    string BlockedName,
    string LogonName,
    int TerminationSourcePid,
    int TerminationTargetPid);
