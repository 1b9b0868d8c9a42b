/*
 * Progress of a repair run, with an optional line of output.
 */
namespace SolleTor.Keeper.Core;

public sealed record RepairExecutionProgress(
    double PercentComplete,
    string StatusText,
    string OutputLine = "");
