/*
 * Pairs a setup stage name with text describing its progress.
 */
namespace SolleTor.Keeper.Windows;

public sealed record KeeperSetupProgress(
    string Stage,
    string StatusText);
