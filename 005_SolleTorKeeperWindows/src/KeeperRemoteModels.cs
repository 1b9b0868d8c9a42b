/*
 * Plain data shapes exchanged with a remote keeper service: the tokens returned when a device
 * enrolls, the consent flags sent for legal assent, and a signed public key sent for a pairing
 * check.
 */
using System.Text.Json.Serialization;

namespace SolleTor.Keeper.Windows;

public sealed class KeeperRemoteEnrollDeviceResponse
{
    public string DeviceId { get; init; } = string.Empty;

    public string AccessToken { get; init; } = string.Empty;

    /// <summary>
    /// A lifetime counted in seconds rather than an absolute expiry time; it stays zero when not
    /// set.
    /// </summary>
    public long AccessTokenExpiresInSeconds { get; init; }

    public string RefreshToken { get; init; } = string.Empty;

    public long RefreshTokenExpiresInSeconds { get; init; }
}

public sealed class KeeperRemoteLegalAssentRequest
{
    public bool Accepted { get; init; }

    public string ClientPlatform { get; init; } = string.Empty;

    public string ClientAppVersion { get; init; } = string.Empty;

    public bool AgeAttested { get; init; }

    public bool GuardianConsentAccepted { get; init; }
}

public sealed class KeeperRemotePairCheckRequest
{
    /// <summary>
    /// Like every string member here, this defaults to empty rather than null.
    /// </summary>
    public string PublicKeyPem { get; init; } = string.Empty;

    public long SignedAt { get; init; }

    public string Signature { get; init; } = string.Empty;
}
