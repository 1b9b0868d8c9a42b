/*
 * Top-level JSON status document holding a generation time, build details and per-subject views.
 * Build and Subjects start non-null even when not set.
 */
using System.Text.Json.Serialization;

namespace SolleTor.Keeper.MR.Services;

internal sealed class DemoStatusDocument
{
    [JsonPropertyName("generated_at_utc")]
    public DateTimeOffset GeneratedAtUtc { get; init; }

    [JsonPropertyName("build")]
    public DemoBuildInfo Build { get; init; } = new();

    [JsonPropertyName("subjects")]
    public List<DemoSubjectView> Subjects { get; init; } = [];
}
