/*
 * Brings four multi-string values under one registry key into line with the child bindings of a
 * policy document. ReconcileAsync runs the synchronous Reconcile and then writes one
 * "watched_accounts_reconciled" diagnostics event, which carries either the outcome counts or the
 * error message. Reconcile first filters the bindings into a desired set keyed by SID. It then
 * reads the stored lists, resolves each account name through the local account probe with
 * fallbacks, and compares the result to what is stored. All four values are rewritten only when
 * something differs.
 */
using SolleTor.Configuration.Abstractions;
using SolleTor.Keeper.MR.Models;
using Microsoft.Extensions.Logging;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Reconciles the watched-account registry to the policy-backed child bindings set.
/// The policy is the source of truth: adds, deletions, a rebind of the same SID to a new
/// <c>ChildId</c>, and the "policy says none" case all converge here. Scope is deliberately
/// limited to the SID-based registry shape (<c>WatchedAccountSids</c> / <c>WatchedAccounts</c>
/// plus the per-SID <c>WatchedAccountNicknames</c> / <c>WatchedAccountChildIds</c> maps).
/// </summary>
public sealed class WatchedAccountRegistryReconciler
{
    /// <summary>
    /// This is an ordinal, case-sensitive check, so a binding whose SID starts with "s-1-" in lower
    /// case is counted as invalid and skipped.
    /// </summary>
    private const string WindowsSidPrefix = "S-1-";
    /// <summary>
    /// This is matched case-insensitively against the trimmed ChildId, so "LOCAL:x" is skipped the
    /// same way as "local:x".
    /// </summary>
    private const string LocalFallbackChildIdPrefix = "local:";

    private readonly IRegistryStore _registryStore;
    private readonly ILocalAccountProbe _localAccountProbe;
    private readonly MonitorDiagnostics _diagnostics;
    private readonly ILogger<WatchedAccountRegistryReconciler> _logger;

    public WatchedAccountRegistryReconciler(
        IRegistryStore registryStore,
        ILocalAccountProbe localAccountProbe,
        MonitorDiagnostics diagnostics,
        ILogger<WatchedAccountRegistryReconciler> logger)
    {
        _registryStore = registryStore;
        _localAccountProbe = localAccountProbe;
        _diagnostics = diagnostics;
        _logger = logger;
    }

    public async Task ReconcileAsync(
        PolicyFileDocument policyDocument,
        string trigger,
        CancellationToken cancellationToken)
    {
        // A null document throws here, outside the try, so no diagnostics event is written for it.
        ArgumentNullException.ThrowIfNull(policyDocument);

        try
        {
            // Reconcile does no awaiting, so the cancellation token only reaches the diagnostics
            // writes.
            var outcome = Reconcile(policyDocument);
            await _diagnostics.WriteAsync(
                "watched_accounts_reconciled",
                new
                {
                    trigger,
                    policyRevision = policyDocument.PolicyRevision,
                    policyHash = policyDocument.PolicyHash,
                    result = outcome.Applied ? "applied" : "no_change",
                    watchedCount = outcome.WatchedCount,
                    addedSids = outcome.AddedSids,
                    removedSids = outcome.RemovedSids,
                    skippedInvalidSids = outcome.SkippedInvalidSids,
                    skippedLocalFallback = outcome.SkippedLocalFallback,
                    unresolvedNameSids = outcome.UnresolvedNameSids
                },
                cancellationToken);

            // A no-change pass is recorded only in diagnostics, so the information log stays quiet
            // unless the registry was written.
            if (outcome.Applied)
            {
                _logger.LogInformation(
                    "Watched-account registry reconciled to policy revision {PolicyRevision}: {WatchedCount} watched, {AddedCount} added, {RemovedCount} removed.",
                    policyDocument.PolicyRevision,
                    outcome.WatchedCount,
                    outcome.AddedSids.Count,
                    outcome.RemovedSids.Count);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates, but any other failure lands here. That includes a failure
            // of the first diagnostics write.
            _logger.LogWarning(ex, "Watched-account registry reconcile failed.");
            // The error event carries no counts because the outcome may never have been produced.
            await _diagnostics.WriteAsync(
                "watched_accounts_reconciled",
                new
                {
                    trigger,
                    policyRevision = policyDocument.PolicyRevision,
                    policyHash = policyDocument.PolicyHash,
                    result = "error",
                    error = ex.Message
                },
                cancellationToken);
        }
    }

    private ReconcileOutcome Reconcile(PolicyFileDocument policyDocument)
    {
        var skippedInvalidSids = 0;
        var skippedLocalFallback = 0;
        // SIDs are compared case-insensitively everywhere, so "S-1-5-21-X" and "S-1-5-21-x" count
        // as one account.
        var desired = new Dictionary<string, DesiredWatchedAccount>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in policyDocument.ChildBindings ?? new List<PolicyChildBindingEntry>())
        {
            var sid = entry?.UserSid?.Trim();
            if (entry is null || string.IsNullOrWhiteSpace(sid))
            {
                continue;
            }

            // A missing ChildId becomes empty. It passes the local-fallback check but later gets
            // no ChildIds entry.
            var childId = entry.ChildId?.Trim() ?? string.Empty;
            if (childId.StartsWith(LocalFallbackChildIdPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // Local-fallback bindings are not "real" Windows account bindings, so they are
                // never promoted to the watched registry.
                skippedLocalFallback++;
                continue;
            }

            // The SID has already been trimmed, so this whitespace test only rejects whitespace
            // inside it.
            if (!sid.StartsWith(WindowsSidPrefix, StringComparison.Ordinal) ||
                sid.Any(char.IsWhiteSpace))
            {
                // Only valid, unambiguous Windows SIDs are carried; anything malformed is
                // skipped, never promoted.
                skippedInvalidSids++;
                continue;
            }

            // The first binding for a SID wins, and later duplicates are dropped without being
            // counted as skipped.
            desired.TryAdd(sid, new DesiredWatchedAccount(sid, childId, entry.DisplayName?.Trim() ?? string.Empty));
        }

        var currentSids = ReadList("WatchedAccountSids");
        var currentAccounts = ReadList("WatchedAccounts");
        var currentNicknames = ParseSidKeyedEntries(ReadList("WatchedAccountNicknames"));
        var currentChildIds = ParseSidKeyedEntries(ReadList("WatchedAccountChildIds"));

        var currentNamesBySid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Stored SIDs and account names are paired by position, up to the shorter list. With 3
        // SIDs and 2 names, the third SID has no current name.
        for (var i = 0; i < currentSids.Count && i < currentAccounts.Count; i++)
        {
            currentNamesBySid.TryAdd(currentSids[i], currentAccounts[i]);
        }

        // The probe is only called when something is to be watched. When the policy names none,
        // every value is cleared without probing.
        var accountNames = desired.Count > 0 ? CaptureAccountNames() : new Dictionary<string, string>();

        // This sorted order is the write order for all four values, and the index i pairs each SID
        // with its slot in newAccounts.
        var orderedSids = desired.Keys.OrderBy(sid => sid, StringComparer.OrdinalIgnoreCase).ToArray();
        var newAccounts = new string[orderedSids.Length];
        var unresolved = new List<string>();
        var newNicknames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var newChildIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < orderedSids.Length; i++)
        {
            var account = desired[orderedSids[i]];
            // The name falls back in this order: the probe's SAM name, then the name already
            // stored for the SID, then the policy display name, then the SID itself. A SID that
            // the probe and the registry both miss and that has a blank display name is stored
            // under its own SID and reported as unresolved.
            if (accountNames.TryGetValue(account.Sid, out var resolvedName))
            {
                newAccounts[i] = resolvedName;
            }
            else if (currentNamesBySid.TryGetValue(account.Sid, out var currentName) &&
                     !string.IsNullOrWhiteSpace(currentName))
            {
                // The account is not currently visible to the local probe; preserve
                // the name this SID already had rather than clobbering it with a bare
                // SID string.
                newAccounts[i] = currentName;
            }
            else
            {
                newAccounts[i] = string.IsNullOrWhiteSpace(account.DisplayName) ? account.Sid : account.DisplayName;
                unresolved.Add(account.Sid);
            }

            // Blank display names get no nickname entry, so an absent entry means "no nickname".
            if (!string.IsNullOrWhiteSpace(account.DisplayName))
            {
                newNicknames[account.Sid] = account.DisplayName;
            }

            if (!string.IsNullOrWhiteSpace(account.ChildId))
            {
                newChildIds[account.Sid] = account.ChildId;
            }
        }

        // Removed SIDs come from the stored list minus the desired set, sorted the same way as
        // orderedSids.
        var currentSidSet = new HashSet<string>(currentSids, StringComparer.OrdinalIgnoreCase);
        var added = orderedSids.Where(sid => !currentSidSet.Contains(sid)).ToArray();
        var removed = currentSidSet
            .Where(sid => !desired.ContainsKey(sid))
            .OrderBy(sid => sid, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The count checks also catch stored duplicates. A SID stored twice gives equal sets but
        // counts of 2 and 1. Names are compared ordinally, so a change in letter case alone still
        // triggers a rewrite.
        var dirty =
            added.Length > 0 ||
            removed.Length > 0 ||
            currentSids.Count != orderedSids.Length ||
            currentAccounts.Count != newAccounts.Length ||
            orderedSids.Where((sid, index) =>
                !currentNamesBySid.TryGetValue(sid, out var current) ||
                !string.Equals(current, newAccounts[index], StringComparison.Ordinal)).Any() ||
            !SidKeyedEntriesEqual(currentNicknames, newNicknames) ||
            !SidKeyedEntriesEqual(currentChildIds, newChildIds);

        // All four values are written together so the position pairing and the SID-keyed maps stay
        // consistent with one another.
        if (dirty)
        {
            WriteList("WatchedAccountSids", orderedSids);
            WriteList("WatchedAccounts", newAccounts);
            WriteList("WatchedAccountNicknames", BuildSidKeyedEntries(orderedSids, newNicknames));
            WriteList("WatchedAccountChildIds", BuildSidKeyedEntries(orderedSids, newChildIds));
        }

        // Applied reports whether the registry was written, and WatchedCount is the size of the
        // desired set after filtering.
        return new ReconcileOutcome(dirty, orderedSids.Length, added, removed, skippedInvalidSids, skippedLocalFallback, unresolved);
    }

    /// <summary>
    /// Builds a SID-to-SAM-name map from the probe. Any exception yields an empty map, so every SID
    /// then uses the fallbacks in Reconcile.
    /// </summary>
    private Dictionary<string, string> CaptureAccountNames()
    {
        try
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in _localAccountProbe.Capture().Accounts)
            {
                // Rows with a blank SID or name are skipped, and the first row for a SID wins.
                if (row is not null && !string.IsNullOrWhiteSpace(row.Sid) && !string.IsNullOrWhiteSpace(row.SamName))
                {
                    map.TryAdd(row.Sid.Trim(), row.SamName.Trim());
                }
            }

            return map;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Local account probe failed during watched-account reconcile; keeping existing account names.");
            return new Dictionary<string, string>();
        }
    }

    private IReadOnlyList<string> ReadList(string valueName)
    {
        // A null read is treated as empty. Blank entries are dropped and the rest trimmed, so
        // positions shift if a blank entry sits between stored values.
        var values = _registryStore.ReadMultiString("SOFTWARE\\SolleTor\\KeeperRS", valueName) ?? Array.Empty<string>();
        return values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).ToArray();
    }

    private void WriteList(string valueName, IReadOnlyList<string> values)
    {
        // An empty list deletes the value rather than storing an empty multi-string.
        if (values.Count == 0)
        {
            _registryStore.DeleteValue("SOFTWARE\\SolleTor\\KeeperRS", valueName);
            return;
        }

        _registryStore.WriteMultiString("SOFTWARE\\SolleTor\\KeeperRS", valueName, values);
    }

    /// <summary>
    /// Parses "SID=value" entries, splitting at the first '='. "S-1-5-21-1=Sam=x" gives the key
    /// "S-1-5-21-1" and the value "Sam=x". Entries with no '=', or starting with '=', or with a
    /// blank side are ignored, and duplicate keys keep the first.
    /// </summary>
    private static Dictionary<string, string> ParseSidKeyedEntries(IReadOnlyList<string> entries)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            var separator = entry.IndexOf('=');
            if (separator <= 0)
            {
                continue;
            }

            var key = entry[..separator].Trim();
            var value = entry[(separator + 1)..].Trim();
            if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
            {
                map.TryAdd(key, value);
            }
        }

        return map;
    }

    /// <summary>
    /// Emits "SID=value" entries in orderedSids order and omits SIDs that have no value, so the
    /// list can be shorter than the SID list.
    /// </summary>
    private static List<string> BuildSidKeyedEntries(IReadOnlyList<string> orderedSids, IReadOnlyDictionary<string, string> valuesBySid)
    {
        var entries = new List<string>(valuesBySid.Count);
        foreach (var sid in orderedSids)
        {
            if (valuesBySid.TryGetValue(sid, out var value))
            {
                entries.Add($"{sid}={value}");
            }
        }

        return entries;
    }

    /// <summary>
    /// Matches when both maps have the same count and every updated key has an ordinally equal
    /// value in current. Key lookup follows current's case-insensitive comparer.
    /// </summary>
    private static bool SidKeyedEntriesEqual(IReadOnlyDictionary<string, string> current, IReadOnlyDictionary<string, string> updated)
    {
        if (current.Count != updated.Count)
        {
            return false;
        }

        foreach (var (key, value) in updated)
        {
            if (!current.TryGetValue(key, out var currentValue) ||
                !string.Equals(currentValue, value, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private sealed record DesiredWatchedAccount(string Sid, string ChildId, string DisplayName);

    /// <summary>
    /// Carries the counts and SID lists that ReconcileAsync copies into the diagnostics event and
    /// the information log.
    /// </summary>
    private sealed record ReconcileOutcome(
        bool Applied,
        int WatchedCount,
        IReadOnlyList<string> AddedSids,
        IReadOnlyList<string> RemovedSids,
        int SkippedInvalidSids,
        int SkippedLocalFallback,
        IReadOnlyList<string> UnresolvedNameSids);
}
