namespace SolleTor.Keeper.Windows;

/// <summary>
/// The outcome of restoring the WpcMonSvc service registry key (FamilySafetyServiceRegistryBackup.RestoreBaseline).
/// </summary>
internal sealed record FamilySafetyServiceRegistryRestoreResult(bool Succeeded, string Message);
