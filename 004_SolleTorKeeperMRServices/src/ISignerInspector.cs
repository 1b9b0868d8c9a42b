/*
 * Reads the signer name of an executable path, giving null when none is obtained.
 */
namespace SolleTor.Keeper.MR.Services;

public interface ISignerInspector
{
    string? TryGetSignerName(string executablePath);
}
