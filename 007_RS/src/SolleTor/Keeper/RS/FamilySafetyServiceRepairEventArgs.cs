/*
 * Carries a check's trigger reason and repair result to RepairChecked handlers.
 */
namespace SolleTor.Keeper.RS;

public sealed record FamilySafetyServiceRepairEventArgs(string Reason, SolleTor.Keeper.Windows.FamilySafetyServiceRepairResult Result)
{
}
