namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// The service's name for the Keeper's Authenticode check (WinVerifyTrust on the embedded signature
/// or a catalog entry): 0 means trusted; any other value is the failure code.
/// </summary>
public static class ServiceAuthenticodeTrustVerifier
{
    public static int Verify(string filePath) => SolleTor.Keeper.Windows.AuthenticodeTrustVerifier.Verify(filePath);
}
