using System.Security.Cryptography;
using System.Text;
using SolleTor.Keeper.DeviceIdentity;

namespace SolleTor.Tests.DeviceIdentity;

public sealed class DeviceProofTests
{
    private static bool Verifies(string publicKeyPem, string message, string signature)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(publicKeyPem);
        return ecdsa.VerifyData(Encoding.UTF8.GetBytes(message), Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
    }

    [Fact]
    public void SignatureVerifiesAndFailsAfterTheMessageChanges()
    {
        var (privateKey, publicKeyPem) = DeviceProof.CreateKeyPair();

        var signature = DeviceProof.Sign(privateKey, " DEVICE-1 ", "refresh ");

        Assert.True(Verifies(publicKeyPem, DeviceProof.BuildMessage("device-1", "refresh"), signature));
        Assert.False(Verifies(publicKeyPem, DeviceProof.BuildMessage("device-1", "refresh2"), signature));
    }

    [Fact]
    public void OnlyAStoredEcKeyIsReusedForSigning()
    {
        var (privateKey, publicKeyPem) = DeviceProof.CreateKeyPair();
        var record = new DeviceCredentialRecord { PrivateKeyPkcs8Base64 = Convert.ToBase64String(privateKey) };
        using var rsa = RSA.Create(2048);
        var rsaRecord = new DeviceCredentialRecord { PrivateKeyPkcs8Base64 = Convert.ToBase64String(rsa.ExportPkcs8PrivateKey()) };

        Assert.Equal(privateKey, record.TryGetEcPrivateKeyPkcs8());
        Assert.Equal(publicKeyPem, record.TryDerivePublicKeyPem());
        Assert.Null(rsaRecord.TryGetEcPrivateKeyPkcs8());
        Assert.NotNull(rsaRecord.TryDerivePublicKeyPem());
        Assert.Null(new DeviceCredentialRecord { PrivateKeyPkcs8Base64 = "not base64!" }.TryGetEcPrivateKeyPkcs8());
    }
}
