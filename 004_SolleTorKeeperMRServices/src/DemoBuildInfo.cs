/*
 * Holds build and version details for JSON output under fixed snake_case names. The timestamps and
 * byte count stay null when unset, while ServiceVersion falls back to "unknown".
 */
using System.Text.Json.Serialization;

namespace SolleTor.Keeper.MR.Services;

public sealed class DemoBuildInfo
{
    [JsonPropertyName("service_version")]
    public string ServiceVersion { get; set; } = "unknown";

    [JsonPropertyName("service_exe_built_utc")]
    public DateTimeOffset? ServiceExeBuiltUtc { get; set; }

    [JsonPropertyName("policy_core_built_utc")]
    public DateTimeOffset? PolicyCoreBuiltUtc { get; set; }

    [JsonPropertyName("policy_core_bytes")]
    public long? PolicyCoreBytes { get; set; }
}
