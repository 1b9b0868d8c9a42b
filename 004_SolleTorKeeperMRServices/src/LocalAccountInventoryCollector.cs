/*
 * Turns a raw snapshot of local accounts from an ILocalAccountProbe into a filtered, SID-ordered
 * inventory with a SHA-256 fingerprint. Collect captures a snapshot and passes it to Build. Build
 * drops rows without a SID, keeps the rows IsEligible accepts, classifies each with
 * ClassifyAccountType, and marks admin and never-signed-in status from the snapshot's SID sets.
 * ComputeHash sorts by SID before hashing, so the same account facts give the same hash whatever
 * order the probe returned them in. Collect returns null on any failure, while the static methods
 * work directly on a prepared snapshot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Extensions.Logging;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Raw local Security Account Manager account fields. These are only the raw material for Keeper policy.
/// </summary>
public sealed class LocalAccountProbeRow
{
    public string? Sid { get; init; }

    public string SamName { get; init; } = string.Empty;

    /// <summary>
    /// Zero means unknown; TryResolveRid then parses the RID from the SID instead.
    /// </summary>
    public uint Rid { get; init; }

    public bool Disabled { get; init; }

    public bool HasInternetIdentity { get; init; }

    public string? InternetProviderName { get; init; }
}

/// <summary>
/// Native account and membership facts captured for one inventory snapshot.
/// </summary>
public sealed class LocalAccountProbeSnapshot
{
    public IReadOnlyList<LocalAccountProbeRow> Accounts { get; init; } = Array.Empty<LocalAccountProbeRow>();

    public IReadOnlyCollection<string> AdministratorSids { get; init; } = Array.Empty<string>();

    /// <summary>
    /// An account whose SID is absent from this set is reported as NeverSignedIn.
    /// </summary>
    public IReadOnlyCollection<string> ProfileSids { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Inventory row for one eligible local account.
/// </summary>
public sealed class LocalAccountRecord
{
    public string Sid { get; init; } = string.Empty;

    public string? SamName { get; init; }

    public string AccountType { get; init; } = "unknown";

    public bool Enabled { get; init; }

    public bool NeverSignedIn { get; init; }

    public bool IsAdmin { get; init; }
}

/// <summary>
/// Native-account inventory plus the number of raw accounts considered by the filter.
/// </summary>
public sealed class LocalAccountInventory
{
    public IReadOnlyList<LocalAccountRecord> Accounts { get; init; } = Array.Empty<LocalAccountRecord>();

    /// <summary>
    /// Counts every raw row, including null, blank-SID and ineligible rows that Build skipped.
    /// </summary>
    public int TotalSeen { get; init; }

    /// <summary>
    /// Lower-case hex SHA-256 produced by ComputeHash over the sorted accounts.
    /// </summary>
    public string Hash { get; init; } = string.Empty;
}

/// <summary>
/// Converts raw Security Account Manager probes into the stable account inventory contract.
/// </summary>
public sealed class LocalAccountInventoryCollector
{
    /// <summary>
    /// Any SAM name that starts with this prefix, after trimming and lowercasing, counts as a
    /// service account.
    /// </summary>
    private const string ServiceAccountNamePrefix = "codexsandbox";
    /// <summary>
    /// RIDs below this value are excluded; for example, RID 500 is dropped and RID 1001 is kept.
    /// </summary>
    private const uint FirstNonBuiltInRid = 1_000u;
    private const string SamSidPrefix = "S-1-5-21-";
    private const string EntraSidPrefix = "S-1-12-";
    /// <summary>
    /// These control characters delimit fields and records in the hash input, so that "ab"+"c" and
    /// "a"+"bc" produce different text.
    /// </summary>
    private const char FieldSeparator = '\u001f';
    private const char RecordSeparator = '\u001e';
    /// <summary>
    /// These names are compared ordinally against the trimmed, lower-case name, so entries must
    /// stay lower case.
    /// </summary>
    private static readonly string[] ServiceAccountNames =
    {
        "sshd",
        "defaultuser0",
        "wdagutilityaccount",
        "wsiaccount",
    };

    private readonly ILocalAccountProbe _probe;
    private readonly ILogger<LocalAccountInventoryCollector> _logger;

    /// <summary>
    /// Creates a collector over the given local account probe.
    /// </summary>
    public LocalAccountInventoryCollector(ILocalAccountProbe probe, ILogger<LocalAccountInventoryCollector> logger)
    {
        _probe = probe;
        _logger = logger;
    }

    /// <summary>
    /// Returns the current account inventory, or null after a probe failure.
    /// </summary>
    public LocalAccountInventory? Collect()
    {
        try
        {
            // A failure in either Capture or Build is logged and yields null, which lets callers
            // tell a failed scan from an empty inventory.
            return Build(_probe.Capture());
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Local account inventory scan failed.");
            return null;
        }
    }

    /// <summary>
    /// Builds a deterministic inventory and hash from a point-in-time native account snapshot.
    /// </summary>
    public static LocalAccountInventory Build(LocalAccountProbeSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // SID lookups ignore case, so a snapshot that mixes the case of the same SID still
        // matches.
        var administratorSids = new HashSet<string>(snapshot.AdministratorSids, StringComparer.OrdinalIgnoreCase);
        var profileSids = new HashSet<string>(snapshot.ProfileSids, StringComparer.OrdinalIgnoreCase);
        var eligibleAccounts = new Dictionary<string, LocalAccountRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in snapshot.Accounts)
        {
            if (row is null || string.IsNullOrWhiteSpace(row.Sid))
            {
                continue;
            }

            // The trimmed SID is used for filtering, as the dictionary key and in the output.
            var sid = row.Sid.Trim();
            if (!IsEligible(row, sid))
            {
                continue;
            }

            // Indexer assignment means a duplicate SID, compared case-insensitively, replaces the
            // earlier row, so each SID appears once and the last row wins.
            eligibleAccounts[sid] = new LocalAccountRecord
            {
                Sid = sid,
                SamName = NullIfBlank(row.SamName),
                AccountType = ClassifyAccountType(row, sid),
                Enabled = !row.Disabled,
                NeverSignedIn = !profileSids.Contains(sid),
                IsAdmin = administratorSids.Contains(sid),
            };
        }

        var accounts = eligibleAccounts.Values
            .OrderBy(account => account.Sid, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return new LocalAccountInventory
        {
            Accounts = accounts,
            TotalSeen = snapshot.Accounts.Count,
            Hash = ComputeHash(accounts),
        };
    }

    /// <summary>
    /// Filters out disabled, built-in and service accounts.
    /// </summary>
    public static bool IsEligible(LocalAccountProbeRow row, string sid)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Because disabled rows stop here, every record Build creates has Enabled set to true.
        if (row.Disabled)
        {
            return false;
        }

        // If no RID can be resolved, the account is not rejected on RID grounds. For example, an
        // S-1-12- SID with Rid 0 goes on to the name check.
        if (TryResolveRid(row, sid, out var rid) && rid < FirstNonBuiltInRid)
        {
            return false;
        }

        return !IsServiceAccountName(row.SamName);
    }

    /// <summary>
    /// Classifies a native identity using the Microsoft Account signal only available from SAM.
    /// </summary>
    public static string ClassifyAccountType(LocalAccountProbeRow row, string sid)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The internet-identity flag outranks the SID prefix, so an S-1-5-21- SID with
        // HasInternetIdentity set is classified as microsoft_account, not local.
        if (row.HasInternetIdentity)
        {
            return "microsoft_account";
        }

        if (sid.StartsWith(EntraSidPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return "entra";
        }

        return sid.StartsWith(SamSidPrefix, StringComparison.OrdinalIgnoreCase) ? "local" : "unknown";
    }

    /// <summary>
    /// Hashes the account fields in a compact form, ordered by SID.
    /// </summary>
    public static string ComputeHash(IReadOnlyList<LocalAccountRecord> accounts)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        var builder = new StringBuilder();
        // Sorting again keeps the hash independent of the caller's order. Uppercasing the SID
        // makes case variants of one SID hash the same.
        foreach (var account in accounts.OrderBy(account => account.Sid, StringComparer.OrdinalIgnoreCase))
        {
            builder.Append(account.Sid.ToUpperInvariant()).Append(FieldSeparator);
            // A null SamName hashes as the empty string.
            builder.Append(account.SamName ?? string.Empty).Append(FieldSeparator);
            builder.Append(account.AccountType).Append(FieldSeparator);
            builder.Append(account.Enabled ? '1' : '0').Append(FieldSeparator);
            builder.Append(account.NeverSignedIn ? '1' : '0').Append(FieldSeparator);
            builder.Append(account.IsAdmin ? '1' : '0').Append(RecordSeparator);
        }

        // The result is always 64 lower-case hex characters; an empty list hashes the empty
        // string.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()))).ToLowerInvariant();
    }

    private static bool TryResolveRid(LocalAccountProbeRow row, string sid, out uint rid)
    {
        // A non-zero probed RID is used as is; only zero falls back to parsing the SID.
        if (row.Rid != 0)
        {
            rid = row.Rid;
            return true;
        }

        if (!sid.StartsWith(SamSidPrefix, StringComparison.OrdinalIgnoreCase))
        {
            rid = 0;
            return false;
        }

        // The RID is the last dash-separated part of the SID; for example, S-1-5-21-1-2-3-1001
        // yields 1001. A trailing dash, or a tail that is non-numeric or exceeds uint, leaves the
        // RID unresolved.
        var separator = sid.LastIndexOf('-');
        if (separator < 0 || separator == sid.Length - 1)
        {
            rid = 0;
            return false;
        }

        return uint.TryParse(sid[(separator + 1)..], out rid);
    }

    private static bool IsServiceAccountName(string? samName)
    {
        if (string.IsNullOrWhiteSpace(samName))
        {
            return false;
        }

        var normalized = samName.Trim().ToLowerInvariant();
        return normalized.StartsWith(ServiceAccountNamePrefix, StringComparison.Ordinal)
            || ServiceAccountNames.Contains(normalized, StringComparer.Ordinal);
    }

    /// <summary>
    /// Kept values are trimmed, so " bob " becomes "bob".
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
