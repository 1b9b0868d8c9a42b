using System;
using System.Security.Cryptography;
using System.Text;

namespace SolleTor.Keeper.DeviceIdentity;

/// <summary>
/// Device-side ECDSA P-256 proof of possession. The device proves it controls
/// the private half of the keypair it enrolled.
///
/// Message:
///   solletor-device-proof.v1\n{deviceId lower-case}\n{refreshToken}
/// Signature: ECDSA P-256 / SHA-256, IEEE P1363 (raw r||s, base64).
/// </summary>
public static class DeviceProof
{
    public static (byte[] PrivateKey, string PublicKeyPem) CreateKeyPair()
    {
        // The key is generated in memory and exported; nothing is persisted here.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        return (
            ecdsa.ExportPkcs8PrivateKey(),
            ecdsa.ExportSubjectPublicKeyInfoPem());
    }

    public static string Sign(byte[] pkcs8PrivateKey, string deviceId, string refreshToken)
        => SignMessage(pkcs8PrivateKey, BuildMessage(deviceId, refreshToken));

    public const string Context = "solletor-device-proof.v1";
    public const string PairingCheckContext = "solletor-pairing-check.v1";

    /// <summary>
    /// The device id is trimmed and lower-cased so its casing does not change the signed bytes; the
    /// server must build the message the same way.
    /// </summary>
    public static string BuildMessage(string deviceId, string refreshToken)
        => $"{Context}\n{deviceId.Trim().ToLowerInvariant()}\n{refreshToken.Trim()}";

    /// <summary>
    /// The message signed for a passive pairing check. The Unix timestamp is the
    /// replay guard.
    /// </summary>
    public static string BuildPairingCheckMessage(long signedAtUnixSeconds)
        => $"{PairingCheckContext}\n{signedAtUnixSeconds}";

    public static string SignPairingCheck(byte[] pkcs8PrivateKey, long signedAtUnixSeconds)
        => SignMessage(pkcs8PrivateKey, BuildPairingCheckMessage(signedAtUnixSeconds));

    /// <summary>
    /// SignData defaults to IEEE P1363 format, 64 bytes for P-256, or 88 characters of base64.
    /// </summary>
    private static string SignMessage(byte[] pkcs8PrivateKey, string message)
    {
        using var ecdsa = ECDsa.Create();
        // Throws CryptographicException on bad or non-EC key bytes; TryGetEcPrivateKeyPkcs8
        // screens those.
        ecdsa.ImportPkcs8PrivateKey(pkcs8PrivateKey, out _);

        var signature = ecdsa.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256);

        return Convert.ToBase64String(signature);
    }
}
