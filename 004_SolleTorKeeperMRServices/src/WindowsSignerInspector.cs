using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Names the publisher that signed an executable: the simple name of the embedded Authenticode
/// signer certificate, given only when WinVerifyTrust accepts the signature, so a self-made
/// certificate cannot borrow a trusted publisher's name.
/// </summary>
public sealed class WindowsSignerInspector : ISignerInspector
{
    public string? TryGetSignerName(string executablePath)
    {
        try
        {
            if (ServiceAuthenticodeTrustVerifier.Verify(executablePath) != 0)
            {
                return null;
            }

            using var signed = X509Certificate.CreateFromSignedFile(executablePath);
            using var certificate = new X509Certificate2(signed);
            var name = certificate.GetNameInfo(X509NameType.SimpleName, false);
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
