/*
 * Creates P-256 device key pairs and signs a proof message that binds a device id to a refresh
 * token with ECDSA over SHA-256. BuildMessage fixes the exact signed text, so a verifier must
 * rebuild it the same way.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace SolleTor.Keeper.DeviceIdentity;

public static class DeviceProof
{
    public const string Context = "solletor-device-proof.v1";

    /// <summary>
    /// Example: device id " ABC " and token " t1 " produce three newline-separated lines: the
    /// context string, "abc", and "t1".
    /// </summary>
    public static string BuildMessage(string deviceId, string refreshToken) =>
        $"{Context}\n{deviceId.Trim().ToLowerInvariant()}\n{refreshToken.Trim()}";

    public static (byte[] PrivateKeyPkcs8, string PublicKeyPem) CreateKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (ecdsa.ExportPkcs8PrivateKey(), ecdsa.ExportSubjectPublicKeyInfoPem());
    }

    public static string Sign(byte[] pkcs8PrivateKey, string deviceId, string refreshToken)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(pkcs8PrivateKey, out _);
        var message = Encoding.UTF8.GetBytes(BuildMessage(deviceId, refreshToken));
        // SignData hashes the UTF-8 message with SHA-256 before signing it.
        var signature = ecdsa.SignData(message, HashAlgorithmName.SHA256);
        return Convert.ToBase64String(signature);
    }
}
