using System.Globalization;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// The MR→agent cadence hint carried in the `SolleTor-Cadence` response header.
/// Tokens are opaque to the agent: equality = no change; differing = adopt the new
/// effective period(s) and start a fresh wait.
/// </summary>
/// <remarks>
/// `Seconds` holds the per-key periods carried by the hint. Absent key ⇒ use default.
/// <code>Effective = max(serverValue, builtInDefault)</code> — an MR hint may only
/// *lower the rate* (raise the period). An MR value below the built-in default is
/// ignored.
/// </remarks>
internal sealed record CadenceTier
{
    /// <summary>Request header the agent reports its current tier on (must match the MR constant).</summary>
    public const string RequestHeader = "SolleTor-Cadence-Tier";

    /// <summary>Response header carrying the next tier hint (must match the MR constant).</summary>
    public const string ResponseHeader = "SolleTor-Cadence";

    /// <summary>Built-in default tier (server writes `0` when the effective tier is default).</summary>
    public static readonly CadenceTier Default = new("0", new Dictionary<string, int>());

    // Effective-period keys.
    public const string Check = "check";
    /// <summary>
    /// Both effective-period keys are read through Effective, so a server value can only lengthen
    /// these periods and never shorten them below the built-in default.
    /// </summary>
    public const string Idle = "idle";

    // Agent-only keys.
    public const string Usage = "usage";
    public const string Observe = "observe";
    public const string Accounts = "accounts";

    /// <summary>Per-value clamp ceiling (sanity bound; prevents silly config values).</summary>
    public const int MaxSeconds = 24 * 60 * 60;

    /// <summary>
    /// Seconds is stored as given and never copied here; Parse always passes a fresh dictionary
    /// with ordinal key comparison.
    /// </summary>
    public CadenceTier(string Token, IReadOnlyDictionary<string, int> Seconds)
    {
        this.Token = Token;
        this.Seconds = Seconds;
    }

    /// <summary>Opaque tier token. `0` is the built-in default; `<digits>.<digits>` otherwise.</summary>
    public string Token { get; init; }

    /// <summary>Key → seconds for the keys carried by the hint.</summary>
    public IReadOnlyDictionary<string, int> Seconds { get; init; }

    // Grammar:
    //  - token: exactly `0` OR `<digits>.<digits>`
    //  - per-key value: unsigned integer in [1, MaxSeconds]; out-of-range/non-numeric values ignored
    //  - empty key name ignored; whitespace-trimmed
    //  - a missing or malformed token ⇒ null (keep the current tier)

    /// <summary>
    /// Parse a hint header value. Returns <c>null</c> for a missing/empty header or a
    /// missing/malformed token (caller leaves the tier unchanged); returns <see cref="Default"/>
    /// for a recognized <c>0</c> token. Out-of-range or non-numeric values are ignored
    /// per-key (the rest still applies).
    /// </summary>
    public static CadenceTier? Parse(string? header)
    {
        if (string.IsNullOrWhiteSpace(header))
        {
            return null;
        }

        // Stays null unless a "tier=" entry appears; if several appear, the last one wins.
        var token = null as string;
        var seconds = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var raw in header.Split(','))
        {
            var eq = raw.IndexOf('=');
            // Entries with no '=' or an empty name before it (e.g. "=5") are skipped without
            // affecting the rest of the header.
            if (eq <= 0)
            {
                continue;
            }

            var key = raw[..eq].Trim();
            var val = raw[(eq + 1)..].Trim();

            // The key match is ordinal and case-sensitive, so "Tier=1.2" is treated as an ordinary
            // per-key value and not as the token.
            if (key == "tier")
            {
                token = val;
                continue;
            }

            // Value charset and clamp are enforced by Int32.TryParse (overflow, -1 and
            // non-digits fail TryParse; out-of-range values fail the clamp).
            if (key.Length > 0 &&
                int.TryParse(val, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedSeconds) &&
                parsedSeconds >= 1 && parsedSeconds <= MaxSeconds)
            {
                // A repeated key overwrites the earlier value, e.g. "check=30,check=60" keeps 60.
                seconds[key] = parsedSeconds;
            }
        }

        // The token is validated only after the whole header is read, so per-key values parsed
        // before a bad token are discarded with it.
        if (token is null || !IsToken(token))
        {
            return null;
        }

        // A "0" token returns the shared Default instance and drops any per-key values sent with
        // it.
        return token == Default.Token ? Default : new CadenceTier(token, seconds);
    }

    /// <summary>Effective seconds for a key: the server value, but never below the built-in default.</summary>
    /// <remarks>
    /// MR may only lower the rate (raise the period). The built-in default is the per-key floor; an MR
    /// value below the default is ignored (`max`), not applied as a "more aggressive" poll.
    /// </remarks>
    public TimeSpan Effective(string key, TimeSpan builtInDefault)
    {
        // Example: server check=30 with a 60 s default gives 60 s; check=300 gives 300 s. An equal
        // value falls through to the default, which gives the same result.
        return Seconds.TryGetValue(key, out var seconds) && TimeSpan.FromSeconds(seconds) > builtInDefault
            ? TimeSpan.FromSeconds(seconds)
            : builtInDefault;
    }

    /// <summary>
    /// Supplies positional deconstruction, e.g. var (token, seconds) = tier.
    /// </summary>
    public void Deconstruct(out string Token, out IReadOnlyDictionary<string, int> Seconds)
    {
        Token = this.Token;
        Seconds = this.Seconds;
    }

    // `0` is valid ONLY as the bare default. Otherwise the token must be `<digits>.<digits>`;
    // anything else (e.g. `0.0.0.0`) is rejected (ignore-malformed ⇒ keep the current tier).
    private static bool IsToken(string token) =>
        token == "0" ||
        (token.IndexOf('.', StringComparison.Ordinal) is var dot && dot > 0 && dot < token.Length - 1 &&
         token[..dot].All(char.IsAsciiDigit) &&
         token[(dot + 1)..].All(char.IsAsciiDigit));
}
