/*
 * Turns an informational version string into display text, with "unknown" for blank input, the
 * value unchanged when it has no '+', and build metadata after '+' shortened.
 */
using System;

namespace SolleTor.Keeper.EM.Core;

public static class AboutInfo {
    public const string MenuLabel = "About SolleTor";

    public static string VersionText(string informationalVersion) {
        if (string.IsNullOrWhiteSpace(informationalVersion)) {
            return "unknown";
        }

        string value = informationalVersion.Trim();
        int plus = value.IndexOf('+');
        if (plus < 0) {
            return value;
        }

        string baseVersion = value[..plus];
        string metadata = value[(plus + 1)..];
        if (metadata.Length == 0) {
            return baseVersion;
        }

        // For example, "1.2.3+abcdef1234" becomes "1.2.3 (build abcdef1)", and metadata shorter
        // than seven characters is kept whole.
        return baseVersion + " (build " + metadata[..Math.Min(7, metadata.Length)] + ")";
    }
}
