namespace SolleTor.Keeper.MR.Services;

public interface ISignerInspector
{
    /// <summary>
    /// The leaf publisher name from the executable's Authenticode signature, or <c>null</c> when the binary is
    /// unsigned / not PE / unreadable.
    /// </summary>
    string? TryGetSignerName(string executablePath);
}
