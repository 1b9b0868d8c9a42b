/*
 * Defines the data shapes for parent login and signup, device enrollment, binding child Windows
 * accounts, listing and creating children, and fetching device policy. None of them has behavior,
 * and the source-generated context maps their names to snake case. Non-nullable strings and
 * collections default to empty, so a field missing from the JSON deserializes as an empty value.
 * Nullable members stay null and are omitted when written.
 */
using System.Text.Json.Serialization;

namespace SolleTor.Keeper.Windows;

internal sealed partial class KeeperRemoteParentLoginRequest
{
  public string Email { get; init; } = string.Empty;
  public string Password { get; init; } = string.Empty;
}

internal sealed class KeeperRemoteParentSignupRequest
{
  public string Email { get; init; } = string.Empty;
  public string Name { get; init; } = string.Empty;
  public string Password { get; init; } = string.Empty;
  public KeeperRemoteLegalAssentRequest? LegalAssent { get; init; }
}

internal sealed class KeeperRemoteParentAuthResponse
{
  public string SessionToken { get; init; } = string.Empty;
  /// <summary>
  /// Token lifetime as a count of seconds. It is zero when the field is absent from the response.
  /// </summary>
  public long SessionTokenExpiresInSeconds { get; init; }
}

internal sealed class KeeperRemoteEnrollDeviceRequest
{
  public string AccountEmail { get; init; } = string.Empty;
  public string DeviceName { get; init; } = string.Empty;
  public string MachineName { get; init; } = string.Empty;
  public string? MachineFingerprint { get; init; }
  public string PublicKeyPem { get; init; } = string.Empty;
  public List<string> ChildWindowsSids { get; init; } = [];

  /// <summary>
  /// The explicit name here matches what the snake-case policy would produce. An explicit name
  /// takes precedence over the policy, so renaming the property does not change its wire name.
  /// </summary>
  [JsonPropertyName("child_nicknames")]
  public Dictionary<string, string> ChildNicknames { get; init; } = [];

  [JsonPropertyName("child_links")]
  public Dictionary<string, string> ChildLinks { get; init; } = [];

  /// <summary>
  /// Unlike the other two maps, this one is nullable. When null, it is left out of the request
  /// entirely rather than sent as an empty object.
  /// </summary>
  [JsonPropertyName("child_web_monitoring")]
  public Dictionary<string, string>? ChildWebMonitoring { get; init; }
}

internal sealed class KeeperRemoteBindChildrenRequest
{
  public List<string> ChildWindowsSids { get; init; } = [];

  [JsonPropertyName("child_nicknames")]
  public Dictionary<string, string> ChildNicknames { get; init; } = [];

  [JsonPropertyName("child_links")]
  public Dictionary<string, string> ChildLinks { get; init; } = [];

  [JsonPropertyName("child_web_monitoring")]
  public Dictionary<string, string>? ChildWebMonitoring { get; init; }
}

internal sealed class KeeperRemoteBoundChildIdentity
{
  public string IdentityValue { get; init; } = string.Empty;
  public string ChildId { get; init; } = string.Empty;
}

internal sealed class KeeperRemoteBindChildrenResponse
{
  public List<KeeperRemoteBoundChildIdentity> Bound { get; init; } = [];
}

internal sealed class KeeperRemoteChildSummaryResponse
{
  public string Id { get; init; } = string.Empty;
  public string? DisplayName { get; init; }
  public string? PrimaryPlatformId { get; init; }
}

internal sealed class KeeperRemoteDevicePolicyResponse
{
  /// <summary>
  /// This is null when the response has no policy_bundle field or that field is null. The bundle
  /// and its child types get serializer metadata through this property, even though they are not
  /// listed on the context.
  /// </summary>
  public KeeperRemotePolicyBundle? PolicyBundle { get; init; }
}

internal sealed class KeeperRemotePolicyBundle
{
  public List<KeeperRemotePolicyChildBinding> ChildBindings { get; init; } = [];

  public List<KeeperRemotePolicyChildPolicy> ChildPolicies { get; init; } = [];
}

internal sealed class KeeperRemotePolicyChildBinding
{
  public string ChildId { get; init; } = string.Empty;
  public string UserSid { get; init; } = string.Empty;
  public string? DisplayName { get; init; }
}

internal sealed class KeeperRemoteCreateChildRequest
{
  public string DisplayName { get; init; } = string.Empty;
}

internal sealed class KeeperRemoteCreateChildResponse
{
  public string Id { get; init; } = string.Empty;
  public string? DisplayName { get; init; }
}
