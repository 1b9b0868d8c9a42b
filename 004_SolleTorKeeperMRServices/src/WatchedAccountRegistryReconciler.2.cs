using SolleTor.Keeper.MR.Models;
using SolleTor.Configuration.Abstractions;
using Microsoft.Extensions.Logging;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Mirrors the policy's flat child-account set onto the
/// <c>WatchedAccountSids</c> registry list and its legacy
/// <c>WatchedAccounts</c> companion.
///
/// Schema: <c>WatchedAccountSids</c> holds account SIDs;
/// <c>WatchedAccountNicknames</c> and <c>WatchedAccountChildIds</c> hold
/// <c>SID=value</c> entries; the legacy <c>WatchedAccounts</c> list holds
/// account NAMES parallel to <c>WatchedAccountSids</c>.
///
/// The written set is exactly the policy's valid child set: entries whose
/// SID is no longer in the policy are dropped, and local-fallback or
/// malformed SID bindings are never written.
/// </summary>
public sealed class WatchedAccountRegistryReconciler {
    /// <summary>
    /// Child ids with this prefix belong to local fallback bindings; they
    /// are never seeded as watched rows.
    /// </summary>
    private const string LocalFallbackChildIdPrefix = "local:";

    /// <summary>Windows SIDs always begin with S-1-.</summary>
    private const string WindowsSidPrefix = "S-1-";

    private readonly IRegistryStore _registryStore;
    private readonly ILocalAccountProbe _localAccountProbe;
    private readonly MonitorDiagnostics _diagnostics;
    private readonly ILogger<WatchedAccountRegistryReconciler> _logger;

    public WatchedAccountRegistryReconciler(
        IRegistryStore registryStore,
        ILocalAccountProbe localAccountProbe,
        MonitorDiagnostics diagnostics,
        ILogger<WatchedAccountRegistryReconciler> logger) {
        _registryStore = registryStore;
        _localAccountProbe = localAccountProbe;
        _diagnostics = diagnostics;
        _logger = logger;
    }

    /// <summary>
    /// Reconciles the watched-account registry against the policy's child
    /// set. A no-op (and a no-change diagnostic) when the set already
    /// matches, so a recurring rebuild never rewrites the value.
    /// </summary>
    public async Task ReconcileAsync(PolicyFileDocument policyDocument,
                                     string trigger,
                                     CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(policyDocument);
        try {
            var outcome = Reconcile(policyDocument);
            // The diagnostic is written on every successful run, including no-change runs; only an
            // applied change is logged at information level.
            await _diagnostics.WriteAsync(
                "watched_accounts_reconciled",
                new {
                    trigger,
                    policyRevision = policyDocument.PolicyRevision,
                    policyHash = policyDocument.PolicyHash,
                    outcome = outcome.Applied ? "applied" : "no_change",
                    watchedCount = outcome.WatchedCount,
                    added = outcome.AddedSids,
                    removed = outcome.RemovedSids,
                    skippedInvalidSids = outcome.SkippedInvalidSids,
                    skippedLocalFallback = outcome.SkippedLocalFallback,
                    unresolvedNameSids = outcome.UnresolvedNameSids
                },
                cancellationToken);
            if (outcome.Applied) {
                _logger.LogInformation(
                    "Watched-account registry reconciled to policy revision {PolicyRevision}: {WatchedCount} watched, {AddedCount} added, {RemovedCount} removed.",
                    policyDocument.PolicyRevision,
                    outcome.WatchedCount,
                    outcome.AddedSids.Count,
                    outcome.RemovedSids.Count);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException) {
            _logger.LogWarning(exception, "Watched-account registry reconcile failed.");
            await _diagnostics.WriteAsync(
                "watched_accounts_reconciled",
                new {
                    trigger,
                    policyRevision = policyDocument.PolicyRevision,
                    policyHash = policyDocument.PolicyHash,
                    outcome = "error",
                    message = exception.Message
                },
                cancellationToken);
        }
    }

    private ReconcileOutcome Reconcile(PolicyFileDocument policyDocument) {
        // The policy's child set: a SID-keyed map preserving the policy's
        // child id and best-known display name. Local-fallback child ids
        // and malformed SIDs are skipped and counted.
        var skippedInvalidSids = 0;
        var skippedLocalFallback = 0;
        var desired = new Dictionary<string, DesiredWatchedAccount>(StringComparer.OrdinalIgnoreCase);
        foreach (var binding in policyDocument.ChildBindings ?? new List<PolicyChildBindingEntry>()) {
            var sid = binding?.UserSid?.Trim();
            // Blank or missing SIDs are dropped silently and are not counted in either skip total.
            if (binding is null || string.IsNullOrWhiteSpace(sid)) {
                continue;
            }

            var childId = binding.ChildId?.Trim() ?? string.Empty;
            // The local-fallback check runs before SID validation, so a local binding with a
            // malformed SID is counted only as local fallback.
            if (childId.StartsWith(LocalFallbackChildIdPrefix, StringComparison.OrdinalIgnoreCase)) {
                skippedLocalFallback++;
                continue;
            }

            // The S-1- prefix is matched case-sensitively while the dictionary keys ignore case,
            // so a lower-case "s-1-" SID is counted as invalid.
            if (!sid.StartsWith(WindowsSidPrefix, StringComparison.Ordinal) ||
                sid.Any(char.IsWhiteSpace)) {
                skippedInvalidSids++;
                continue;
            }

            // TryAdd keeps the first binding for a SID that appears more than once, compared
            // ignoring case; later duplicates are neither written nor counted.
            desired.TryAdd(sid, new DesiredWatchedAccount(
                Sid: sid,
                ChildId: childId,
                DisplayName: binding.DisplayName?.Trim() ?? string.Empty));
        }

        // Current registry state: SID-ordered parallel lists plus the SID-
        // keyed metadata maps.
        var currentSids = ReadList("WatchedAccountSids");
        var currentNames = ReadList("WatchedAccounts");
        var nicknames = ParseSidKeyedEntries(ReadList("WatchedAccountNicknames"));
        var childIds = ParseSidKeyedEntries(ReadList("WatchedAccountChildIds"));

        // Best-known account name for a (possibly new) SID, index-paired
        // off the current parallel lists.
        var currentNamesBySid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Pairs by position only up to the shorter list, so if WatchedAccounts is shorter than
        // WatchedAccountSids the trailing SIDs get no known name here; TryAdd keeps the first name
        // when a SID repeats.
        for (var index = 0; index < currentSids.Count && index < currentNames.Count; index++) {
            currentNamesBySid.TryAdd(currentSids[index], currentNames[index]);
        }

        // Resolve local account names only when the policy has children:
        // querying local accounts is wasted work otherwise.
        var localNames = desired.Count > 0 ? CaptureAccountNames() : new Dictionary<string, string>();

        // Deterministic desired ordering (SID, ordinal ignoring case) so
        // equivalent policies produce byte-identical registry values.
        var orderedDesiredSids = desired.Keys.OrderBy(sid => sid, StringComparer.OrdinalIgnoreCase).ToArray();
        var newNames = new string[orderedDesiredSids.Length];
        var unresolved = new List<string>();
        var newNicknames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var newChildIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Name precedence per SID is live local account name, then the name already stored for
        // that SID, then the policy display name, then the SID itself; only that last branch marks
        // the SID unresolved.
        for (var index = 0; index < orderedDesiredSids.Length; index++) {
            var entry = desired[orderedDesiredSids[index]];
            if (localNames.TryGetValue(entry.Sid, out var resolved)) {
                newNames[index] = resolved;
            }
            else if (currentNamesBySid.TryGetValue(entry.Sid, out var existing) && !string.IsNullOrWhiteSpace(existing)) {
                newNames[index] = existing;
            }
            else {
                // A name that falls back to the display name or SID is stored, so on the next run
                // the stored-name branch finds it and the SID is no longer reported as unresolved,
                // although the same text is written.
                newNames[index] = string.IsNullOrWhiteSpace(entry.DisplayName) ? entry.Sid : entry.DisplayName;
                unresolved.Add(entry.Sid);
            }

            if (!string.IsNullOrWhiteSpace(entry.DisplayName)) {
                newNicknames[entry.Sid] = entry.DisplayName;
            }

            if (!string.IsNullOrWhiteSpace(entry.ChildId)) {
                newChildIds[entry.Sid] = entry.ChildId;
            }
        }

        var currentSidSet = new HashSet<string>(currentSids, StringComparer.OrdinalIgnoreCase);
        var added = orderedDesiredSids.Where(sid => !currentSidSet.Contains(sid)).ToArray();
        // Built from the distinct set, so a SID stored twice shows up in neither added nor
        // removed; only the count checks notice it.
        var removed = currentSidSet.Where(sid => !desired.ContainsKey(sid))
                                   .OrderBy(sid => sid, StringComparer.OrdinalIgnoreCase)
                                   .ToArray();

        // Change detection: SID membership and counts, names pairwise by
        // SID, and the SID-keyed metadata maps.
        var changed = added.Length != 0 ||
                      removed.Length != 0 ||
                      currentSids.Count != orderedDesiredSids.Length ||
                      currentNames.Count != newNames.Length ||
                      orderedDesiredSids.Where((sid, index) => !currentNamesBySid.TryGetValue(sid, out var current) ||
                                                               !string.Equals(current, newNames[index], StringComparison.Ordinal))
                                        .Any() ||
                      !SidKeyedEntriesEqual(nicknames, newNicknames) ||
                      !SidKeyedEntriesEqual(childIds, newChildIds);

        if (changed) {
            // All four values are rewritten together from the same ordered SID array, which keeps
            // WatchedAccounts index-aligned with WatchedAccountSids and the SID=value lists in the
            // same order.
            WriteList("WatchedAccountSids", orderedDesiredSids);
            WriteList("WatchedAccounts", newNames);
            WriteList("WatchedAccountNicknames", BuildSidKeyedEntries(orderedDesiredSids, newNicknames));
            WriteList("WatchedAccountChildIds", BuildSidKeyedEntries(orderedDesiredSids, newChildIds));
        }

        return new ReconcileOutcome(
            Applied: changed,
            WatchedCount: orderedDesiredSids.Length,
            AddedSids: added,
            RemovedSids: removed,
            SkippedInvalidSids: skippedInvalidSids,
            SkippedLocalFallback: skippedLocalFallback,
            UnresolvedNameSids: unresolved);
    }

    private Dictionary<string, string> CaptureAccountNames() {
        try {
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Any probe failure is swallowed and yields an empty map, so names then come from the
            // stored list or the policy instead of stopping the reconcile.
            var snapshot = _localAccountProbe.Capture();
            foreach (var account in snapshot.Accounts) {
                if (account is null || string.IsNullOrWhiteSpace(account.Sid) || string.IsNullOrWhiteSpace(account.SamName)) {
                    continue;
                }

                // Trimmed SIDs are the keys because the policy SIDs were also trimmed before
                // lookup.
                names.TryAdd(account.Sid.Trim(), account.SamName.Trim());
            }

            return names;
        } catch (Exception exception) {
            _logger.LogDebug(exception, "Local account probe failed during watched-account reconcile; keeping existing account names.");
            return new Dictionary<string, string>();
        }
    }

    private IReadOnlyList<string> ReadList(string valueName) {
        var values = _registryStore.ReadMultiString("SOFTWARE\\SolleTor\\KeeperRS", valueName) ?? Array.Empty<string>();
        // Blank entries are dropped and the rest trimmed before positional pairing, so a blank
        // line in one parallel list shifts its pairing against the other.
        return values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).ToArray();
    }

    private void WriteList(string valueName, IReadOnlyList<string> values) {
        // An empty list is stored as an absent value, and ReadList reads an absent value back as
        // an empty list, so a repeat run sees no change.
        if (values.Count == 0) {
            _registryStore.DeleteValue("SOFTWARE\\SolleTor\\KeeperRS", valueName);
            return;
        }

        _registryStore.WriteMultiString("SOFTWARE\\SolleTor\\KeeperRS", valueName, values);
    }

    /// <summary>
    /// Parses "SID=value" registry entries into a SID-to-value map,
    /// skipping entries without an '=' separator.
    /// </summary>
    private static Dictionary<string, string> ParseSidKeyedEntries(IReadOnlyList<string> entries) {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries) {
            var separatorIndex = entry.IndexOf('=');
            // An index of zero, meaning an empty key, is skipped as well as a missing '='; the
            // value splits at the first '=', so values may themselves contain '='.
            if (separatorIndex <= 0) {
                continue;
            }

            var sid = entry[..separatorIndex].Trim();
            var value = entry[(separatorIndex + 1)..].Trim();
            // Entries with an empty value are dropped, which matches the build side that writes no
            // entry for a blank nickname or child id.
            if (string.IsNullOrWhiteSpace(sid) || string.IsNullOrWhiteSpace(value)) {
                continue;
            }

            map.TryAdd(sid, value);
        }

        return map;
    }

    /// <summary>
    /// Re-serializes a SID-keyed map back into "SID=value" entries in the
    /// SID-ordered sequence the parallel lists use.
    /// </summary>
    private static List<string> BuildSidKeyedEntries(IReadOnlyList<string> orderedSids, IReadOnlyDictionary<string, string> valuesBySid) {
        var entries = new List<string>(valuesBySid.Count);
        foreach (var sid in orderedSids) {
            if (valuesBySid.TryGetValue(sid, out var value)) {
                entries.Add($"{sid}={value}");
            }
        }

        return entries;
    }

    private static bool SidKeyedEntriesEqual(IReadOnlyDictionary<string, string> current, IReadOnlyDictionary<string, string> updated) {
        // Equal counts plus every updated key found with an ordinally equal value means the two
        // maps hold exactly the same pairs.
        if (current.Count != updated.Count) {
            return false;
        }

        foreach (var (sid, value) in updated) {
            if (!current.TryGetValue(sid, out var existing) || !string.Equals(existing, value, StringComparison.Ordinal)) {
                return false;
            }
        }

        return true;
    }

    private sealed record DesiredWatchedAccount(string Sid, string ChildId, string DisplayName);

    private sealed record ReconcileOutcome(
        bool Applied,
        int WatchedCount,
        IReadOnlyList<string> AddedSids,
        IReadOnlyList<string> RemovedSids,
        int SkippedInvalidSids,
        int SkippedLocalFallback,
        IReadOnlyList<string> UnresolvedNameSids);
}
