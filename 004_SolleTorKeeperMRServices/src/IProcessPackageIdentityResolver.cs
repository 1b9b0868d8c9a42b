/*
 * Resolves the package identity of a process from its process id.
 */
namespace SolleTor.Keeper.MR.Services;

public interface IProcessPackageIdentityResolver
{
    ProcessPackageIdentity Resolve(int processId);
}
