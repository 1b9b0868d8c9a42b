/*
 * Builds signed heartbeat payloads and attestation evidence on Windows. A heartbeat resolves a
 * signing certificate by optional thumbprint through the injected resolver, then signs the
 * identity fields, timestamp, thumbprint and a fresh nonce, returning the canonical text with the
 * signature. Attestation evidence hashes the running executable and records its last write time.
 */
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Core.Contracts;
using SolleTor.Keeper.Core.Security;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace SolleTor.Keeper.Windows.Security;

[SupportedOSPlatform("windows")]
public sealed class WindowsSignedEvidenceCollector(XmlDsigSigningCertificateResolver certificateResolver) : ISignedEvidenceCollector
{
    public Task<SignedPayload> BuildHeartbeatPayloadAsync(string agentId, string tenantId, string machineToken, string? heartbeatSigningCertificateThumbprint, DateTimeOffset timestampUtc, CancellationToken cancellationToken)
    {
        var resolution = certificateResolver.Resolve(heartbeatSigningCertificateThumbprint);
        if (!resolution.CanSign)
        {
            // Without a usable certificate an empty payload with null signature fields is returned
            // rather than throwing, so the resolver's diagnostics still reach the caller.
            return Task.FromResult(new SignedPayload(string.Empty, null, null, null, null, resolution.Diagnostics));
        }

        var certificateThumbprint = resolution.Certificate!.Thumbprint;
        var nonce = MachineAgentCrypto.NewNonce();
        var unsigned = new
        {
            agentId,
            tenantId,
            machineToken,
            timestampUtc,
            certificateThumbprint,
            nonce
        };

        // The certificate is disposed on return; its thumbprint was copied beforehand for the
        // result.
        using var certificate = resolution.Certificate;
        var signature = MachineAgentCrypto.Sign(unsigned, certificate);
        return Task.FromResult(new SignedPayload(
            CanonicalPayload.Create(unsigned),
            signature,
            certificateThumbprint,
            nonce,
            timestampUtc,
            resolution.Diagnostics));
    }

    public Task<AttestationEvidence> CollectEvidenceAsync(string nonce, CancellationToken cancellationToken)
    {
        var entryAssembly = Assembly.GetEntryAssembly();
        // Falls back to the executing assembly when GetEntryAssembly returns null.
        var executablePath = entryAssembly?.Location ?? Assembly.GetExecutingAssembly().Location;
        var exists = File.Exists(executablePath);

        return Task.FromResult(new AttestationEvidence(
            nonce,
            MachineAgentCrypto.HashFile(executablePath),
            exists ? new FileInfo(executablePath).LastWriteTimeUtc.ToString("O") : null,
            null,
            new Dictionary<string, string?>()));
    }
}
