namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Resolves MSIX package identity for a process.
/// </summary>
public interface IProcessPackageIdentityResolver
{
    /// <summary>
    /// Resolves package identity for <paramref name="processId"/>.
    /// </summary>
    ProcessPackageIdentity Resolve(int processId);
}
