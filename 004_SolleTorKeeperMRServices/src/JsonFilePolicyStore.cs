/*
 * Loads a policy cache from a JSON file and normalizes it into a PolicyFileDocument. The file may
 * hold a bare array of app policies, a server response envelope with a policy_bundle key, or the
 * cache document itself. When an option enables it, the loader adds child bindings and 480-minute
 * device screen-time policies for child accounts gathered from the document, options and two
 * registry multi-string values, and queues one diagnostic per distinct set of defaulted accounts.
 * LoadResolvedAsync builds a PolicySnapshot keyed by user SID and app name. ReplaceAsync writes
 * through a temporary file swapped into place, sharing one semaphore with loads so the two never
 * overlap within an instance.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SolleTor.Configuration.Abstractions;
using SolleTor.Keeper.MR.Models;
using SolleTor.Keeper.MR.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

public sealed class JsonFilePolicyStore
{
    /// <summary>
    /// 480 minutes, eight hours, is the only field set in each built-in default screen-time policy.
    /// </summary>
    private const int BuiltInDefaultChildDeviceDailyLimitMinutes = 480;
    /// <summary>
    /// Source tags recorded per SID to say where an account was found; the bindings and
    /// child_policies tags mark accounts the document already knew, which decides membership in
    /// defaulted_sids.
    /// </summary>
    private const string BuiltInDefaultSourceBindings = "bindings";
    private const string BuiltInDefaultSourceChildPolicies = "child_policies";
    private const string BuiltInDefaultSourceOptions = "options";
    private const string BuiltInDefaultSourceRegistry = "registry";

    /// <summary>
    /// Case-insensitive names let differently cased JSON keys bind; indentation applies only to
    /// files written by ReplaceAsync.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private readonly MonitoringOptions _options;
    private readonly string _policyFilePath;
    private readonly ILogger<JsonFilePolicyStore> _logger;
    /// <summary>
    /// Single permit, not reentrant: it serializes the file read and parse in LoadDocumentAsync
    /// with the temp-file write and swap in ReplaceAsync.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly IRegistryStore _registryStore;
    private readonly MonitorDiagnostics _diagnostics;
    private readonly EnrolledDeviceIdSource _enrolledDeviceIds;
    /// <summary>
    /// Set the first time defaults are created, so the warning log fires once per instance however
    /// many loads follow.
    /// </summary>
    private bool _builtInDefaultPolicyDiagnosticEmitted;
    /// <summary>
    /// Holds "policyFileMissing|sorted SIDs" of the last queued diagnostic; it starts null, so the
    /// first signature always differs.
    /// </summary>
    private string _lastBuiltInDefaultDiagnosticSignature;
    /// <summary>
    /// Assigned during parsing inside the lock and taken with Interlocked.Exchange after release,
    /// so each queued diagnostic is written by at most one load.
    /// </summary>
    private object _pendingBuiltInDefaultDiagnostic;

    public JsonFilePolicyStore(
        IOptions<MonitoringOptions> options,
        ILogger<JsonFilePolicyStore> logger,
        IRegistryStore registryStore = null,
        MonitorDiagnostics diagnostics = null,
        EnrolledDeviceIdSource enrolledDeviceIds = null)
    {
        _options = options.Value;
        // The path is resolved once here; later loads and saves all use this value.
        _policyFilePath = MonitoringPathResolver.ResolveFilePath(_options, _options.PolicyFilePath);
        _logger = logger;
        // With no injected store, HklmRegistryStore serves the two registry reads in
        // ReadKeeperWatchedChildAccounts.
        _registryStore = registryStore ?? new HklmRegistryStore();
        // Both may be null: a null diagnostics skips the diagnostic write and a null id source
        // leaves a blank DeviceId blank.
        _diagnostics = diagnostics;
        _enrolledDeviceIds = enrolledDeviceIds;
    }

    public async Task<PolicySnapshot> LoadAsync(CancellationToken cancellationToken)
    {
        var resolved = await LoadResolvedAsync(cancellationToken);
        return resolved.Snapshot;
    }

    /// <summary>
    /// Document and Snapshot come from the same read, so the snapshot always matches the returned
    /// document including any built-in defaults.
    /// </summary>
    public async Task<LoadedPolicySet> LoadResolvedAsync(CancellationToken cancellationToken)
    {
        var document = await LoadDocumentAsync(cancellationToken);
        return new LoadedPolicySet
        {
            Document = document,
            Snapshot = BuildSnapshot(document)
        };
    }

    /// <summary>
    /// Child entries with a blank SID are dropped; a repeated SID overwrites the earlier entry
    /// because the maps use indexer assignment and compare case-insensitively.
    /// </summary>
    private PolicySnapshot BuildSnapshot(PolicyFileDocument policyDocument)
    {
        var defaultPolicies = policyDocument.DefaultPolicies ?? [];
        var childPolicies = policyDocument.ChildPolicies ?? [];
        var defaultPolicyMap = BuildPolicyMap(defaultPolicies, "default policy");
        var childPolicyMap = new Dictionary<string, IReadOnlyDictionary<string, AppPolicy>>(StringComparer.OrdinalIgnoreCase);
        var screenTimePolicyMap = new Dictionary<string, ScreenTimePolicy>(StringComparer.OrdinalIgnoreCase);

        foreach (var childPolicy in childPolicies)
        {
            if (string.IsNullOrWhiteSpace(childPolicy.UserSid))
            {
                _logger.LogWarning(
                    "Skipping child policy entry with no user_sid in {PolicyFilePath}.",
                    _policyFilePath);
                continue;
            }

            childPolicyMap[childPolicy.UserSid] = BuildPolicyMap(
                childPolicy.Policies,
                $"child policy for {childPolicy.UserSid}");

            var screenTimePolicy = childPolicy.ScreenTime;
            // A screen_time with no limits is left out of the map, so that child has app policies
            // but no screen-time entry.
            if (screenTimePolicy is { HasAnyLimits: true })
            {
                if (!screenTimePolicy.HasValidLimits)
                {
                    _logger.LogWarning(
                        "Ignoring screen_time for {UserSid} in {PolicyFilePath}: flat limits must be positive 5-minute increments, and device weekday rules must cover every day with non-overlapping intervals.",
                        childPolicy.UserSid,
                        _policyFilePath);
                    // This skips only the screen-time entry; the child's app policy map was
                    // already stored above.
                    continue;
                }

                screenTimePolicyMap[childPolicy.UserSid] = screenTimePolicy;
            }
        }

        return new PolicySnapshot(defaultPolicyMap, childPolicyMap, screenTimePolicyMap);
    }

    public async Task<PolicyFileDocument> LoadDocumentAsync(CancellationToken cancellationToken)
    {
        PolicyFileDocument loadedDocument;
        // Holding the lock through open and parse keeps ReplaceAsync from swapping the file
        // mid-read; a cancelled wait throws before the try, so no release is owed.
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            if (!File.Exists(_policyFilePath))
            {
                _logger.LogWarning("Policy file {PolicyFilePath} was not found.", _policyFilePath);
                // A missing file yields an empty document but still gets built-in defaults, so
                // local children receive limits before any cache exists.
                loadedDocument = ApplyBuiltInDefaultChildPolicies(new PolicyFileDocument(), policyFileMissing: true);
            }
            else
            {
                await using var stream = File.OpenRead(_policyFilePath);
                using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
                // Invalid JSON throws out of ParseAsync to the caller; the finally still releases
                // the lock.
                loadedDocument = ApplyBuiltInDefaultChildPolicies(ParseDocument(document.RootElement), policyFileMissing: false);
            }
        }
        finally
        {
            _writeLock.Release();
        }

        // The cache doesn't carry device_id; fall back to the device id registered at enrollment.
        if (string.IsNullOrWhiteSpace(loadedDocument.DeviceId))
        {
            // Applied outside the lock and after defaults; a null from Current() leaves the blank
            // DeviceId in place.
            var enrolled = _enrolledDeviceIds?.Current();
            if (enrolled is not null)
            {
                loadedDocument.DeviceId = enrolled;
            }
        }

        // Exchange takes and clears the pending object in one step, and the write runs after the
        // lock is released so slow diagnostic output doesn't hold up file access.
        var pendingBuiltInDefaultDiagnostic = Interlocked.Exchange(ref _pendingBuiltInDefaultDiagnostic, null);
        if (pendingBuiltInDefaultDiagnostic is not null && _diagnostics is not null)
        {
            await _diagnostics.WriteAsync("builtin_default_policy_applied", pendingBuiltInDefaultDiagnostic, cancellationToken);
        }

        return loadedDocument;
    }

    public async Task ReplaceAsync(PolicyFileDocument policyDocument, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(policyDocument);

        // Normalization stamps CachedAtUtc when absent and trims ids before anything is written.
        var normalizedDocument = NormalizeForPersistence(policyDocument);
        var directoryPath = Path.GetDirectoryName(_policyFilePath);
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        // The temporary file sits beside the target so the swap stays within one directory; the N
        // format gives 32 hex digits without hyphens.
        var temporaryPath = $"{_policyFilePath}.{Guid.NewGuid():N}.tmp";

        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            await using (var stream = File.Create(temporaryPath))
            {
                await JsonSerializer.SerializeAsync(stream, normalizedDocument, SerializerOptions, cancellationToken);
            }

            if (File.Exists(_policyFilePath))
            {
                // File.Replace needs an existing destination, hence the branch; no backup is kept
                // and metadata copy failures are ignored rather than failing the save.
                File.Replace(temporaryPath, _policyFilePath, null, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temporaryPath, _policyFilePath);
            }
        }
        finally
        {
            _writeLock.Release();

            // A temporary file survives only when serialization or the swap threw; it is removed
            // here, after the lock is released.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }

        _logger.LogInformation(
            "Saved monitor policy cache to {PolicyFilePath}. Revision: {PolicyRevision}.",
            _policyFilePath,
            normalizedDocument.PolicyRevision);
    }

    /// <summary>
    /// Entries need an app name, a valid quota and valid schedule windows; the rest are logged and
    /// dropped. Entries whose NormalizedApp differs only in case collapse to one key, and the later
    /// entry wins through Last().
    /// </summary>
    private IReadOnlyDictionary<string, AppPolicy> BuildPolicyMap(IEnumerable<AppPolicy> policies, string sourceLabel)
    {
        var validatedPolicies = new List<AppPolicy>();

        foreach (var policy in policies ?? [])
        {
            if (string.IsNullOrWhiteSpace(policy.App))
            {
                _logger.LogWarning("Skipping {SourceLabel} entry with no app name in {PolicyFilePath}.", sourceLabel, _policyFilePath);
                continue;
            }

            if (!policy.HasValidQuota)
            {
                _logger.LogWarning(
                    "Skipping {SourceLabel} for {AppName}: policy must define a non-negative 5-minute app quota and any inline group quota must be a positive 5-minute increment.",
                    sourceLabel,
                    policy.App);
                continue;
            }

            if (!policy.HasValidScheduleWindows)
            {
                _logger.LogWarning(
                    "Skipping {SourceLabel} for {AppName}: allowed_local_time_ranges must use valid HH:mm start/end values.",
                    sourceLabel,
                    policy.App);
                continue;
            }

            validatedPolicies.Add(policy);
        }

        return validatedPolicies
            .GroupBy(policy => policy.NormalizedApp, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
    }

    private PolicyFileDocument ParseDocument(JsonElement rootElement)
    {
        // A root array fills only DefaultPolicies; device id, revision, bindings and child
        // policies stay empty.
        if (rootElement.ValueKind == JsonValueKind.Array)
        {
            return new PolicyFileDocument
            {
                DefaultPolicies = JsonSerializer.Deserialize<List<AppPolicy>>(rootElement, SerializerOptions) ?? []
            };
        }

        if (rootElement.ValueKind == JsonValueKind.Object)
        {
            // Backend /v1/monitor/policies envelope: device_id + policy_revision + policy_bundle.
            // Distinguished from our own cache format by the presence of the policy_bundle key.
            if (rootElement.TryGetProperty("policy_bundle", out _))
            {
                // No NormalizeDocument call here, because ApplyBuiltInDefaultChildPolicies
                // normalizes every parsed document; CachedAtUtc has no envelope field and stays
                // unset.
                var envelope = JsonSerializer.Deserialize<RemotePolicyResponseEnvelope>(rootElement, SerializerOptions)
                               ?? new RemotePolicyResponseEnvelope();
                return new PolicyFileDocument
                {
                    DeviceId = envelope.DeviceId ?? string.Empty,
                    PolicyRevision = envelope.PolicyRevision,
                    PolicyUpdatedAt = envelope.PolicyUpdatedAt,
                    PolicyHash = envelope.PolicyHash ?? string.Empty,
                    ChildBindings = envelope.PolicyBundle?.ChildBindings ?? [],
                    PolicyGroups = envelope.PolicyBundle?.PolicyGroups ?? [],
                    DefaultPolicies = envelope.PolicyBundle?.DefaultPolicies ?? [],
                    ChildPolicies = envelope.PolicyBundle?.ChildPolicies ?? []
                };
            }

            return NormalizeDocument(JsonSerializer.Deserialize<PolicyFileDocument>(rootElement, SerializerOptions)
                                     ?? new PolicyFileDocument());
        }

        // Any other root kind, such as a string, number or null, is logged and becomes an empty
        // document that still receives built-in defaults.
        _logger.LogWarning(
            "Policy file {PolicyFilePath} must contain an array of policies or an object with cached policy data.",
            _policyFilePath);
        return new PolicyFileDocument();
    }

    /// <summary>
    /// Returns a new document with trimmed ids and null lists replaced; ChildBindings and
    /// ChildPolicies are fresh lists the caller may add to, while PolicyGroups and DefaultPolicies
    /// keep the input's list references.
    /// </summary>
    private static PolicyFileDocument NormalizeDocument(PolicyFileDocument policyDocument)
    {
        return new PolicyFileDocument
        {
            DeviceId = policyDocument.DeviceId?.Trim() ?? string.Empty,
            PolicyRevision = policyDocument.PolicyRevision,
            PolicyUpdatedAt = policyDocument.PolicyUpdatedAt,
            PolicyHash = policyDocument.PolicyHash?.Trim() ?? string.Empty,
            CachedAtUtc = policyDocument.CachedAtUtc,
            ChildBindings = (policyDocument.ChildBindings ?? [])
                .Select(NormalizeChildBindingEntry)
                .ToList(),
            PolicyGroups = policyDocument.PolicyGroups ?? [],
            DefaultPolicies = policyDocument.DefaultPolicies ?? [],
            ChildPolicies = (policyDocument.ChildPolicies ?? [])
                .Select(NormalizeChildPolicyEntry)
                .ToList()
        };
    }

    private PolicyFileDocument ApplyBuiltInDefaultChildPolicies(PolicyFileDocument policyDocument, bool policyFileMissing)
    {
        var normalizedDocument = NormalizeDocument(policyDocument);
        if (!_options.EnableBuiltInDefaultChildDeviceScreenTimePolicies)
        {
            return normalizedDocument;
        }

        // Accounts include those already in the document, so a bound child lacking a child policy
        // entry also receives a default.
        var (childAccounts, sourcesBySid) = ResolveBuiltInDefaultChildAccounts(normalizedDocument);
        if (childAccounts.Count == 0)
        {
            return normalizedDocument;
        }

        // The first binding per SID wins; lookups are case-insensitive to match how SIDs were
        // collected.
        var existingBindingsBySid = normalizedDocument.ChildBindings
            .Where(binding => !string.IsNullOrWhiteSpace(binding.UserSid))
            .GroupBy(binding => binding.UserSid, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var existingChildPolicyBySid = normalizedDocument.ChildPolicies
            .Where(policy => !string.IsNullOrWhiteSpace(policy.UserSid))
            .GroupBy(policy => policy.UserSid, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var createdCount = 0;
        var diagnosticAccounts = new List<object>();
        var diagnosticSids = new List<string>();
        var defaultedSids = new List<string>();

        foreach (var account in childAccounts)
        {
            if (!existingBindingsBySid.ContainsKey(account.UserSid))
            {
                normalizedDocument.ChildBindings.Add(new PolicyChildBindingEntry
                {
                    ChildId = $"local:{account.UserSid}",
                    UserSid = account.UserSid,
                    DisplayName = account.DisplayName
                });
                existingBindingsBySid[account.UserSid] = normalizedDocument.ChildBindings[^1];
            }

            // A child with any existing policy entry, even one without screen time, is left
            // untouched and not counted.
            if (existingChildPolicyBySid.ContainsKey(account.UserSid))
            {
                continue;
            }

            normalizedDocument.ChildPolicies.Add(new ChildPolicyEntry
            {
                UserSid = account.UserSid,
                ScreenTime = new ScreenTimePolicy
                {
                    DeviceDailyLimitMinutes = BuiltInDefaultChildDeviceDailyLimitMinutes
                }
            });
            existingChildPolicyBySid[account.UserSid] = normalizedDocument.ChildPolicies[^1];
            createdCount++;
            sourcesBySid.TryGetValue(account.UserSid, out var sources);
            sources ??= [];
            diagnosticAccounts.Add(new
            {
                user_sid = account.UserSid,
                display_name = account.DisplayName,
                sources
            });
            diagnosticSids.Add(account.UserSid);
            // defaulted_sids holds accounts found only through options or the registry; a SID from
            // bindings with no child policy gets a policy and appears in accounts but not here.
            if (!sources.Contains(BuiltInDefaultSourceBindings)
                && !sources.Contains(BuiltInDefaultSourceChildPolicies))
            {
                defaultedSids.Add(account.UserSid);
            }
        }

        if (createdCount > 0 && !_builtInDefaultPolicyDiagnosticEmitted)
        {
            _builtInDefaultPolicyDiagnosticEmitted = true;
            _logger.LogWarning(
                "Applied built-in default {DailyLimitMinutes}-minute device screen-time policies for {ChildPolicyCount} local child account(s). Policy file missing: {PolicyFileMissing}.",
                BuiltInDefaultChildDeviceDailyLimitMinutes,
                createdCount,
                policyFileMissing);
        }

        if (createdCount > 0)
        {
            // Sorting makes the same account set give the same signature in any order, for example
            // "False|A,B", so repeated loads don't requeue an identical diagnostic.
            var diagnosticSignature = $"{policyFileMissing}|{string.Join(",", diagnosticSids.OrderBy(sid => sid, StringComparer.OrdinalIgnoreCase))}";
            if (!string.Equals(diagnosticSignature, _lastBuiltInDefaultDiagnosticSignature, StringComparison.OrdinalIgnoreCase))
            {
                _lastBuiltInDefaultDiagnosticSignature = diagnosticSignature;
                // Replaces any pending diagnostic not yet written with the newest one.
                _pendingBuiltInDefaultDiagnostic = new
                {
                    policy_file_missing = policyFileMissing,
                    daily_limit_minutes = BuiltInDefaultChildDeviceDailyLimitMinutes,
                    accounts = diagnosticAccounts,
                    defaulted_sids = defaultedSids
                };
            }
        }

        return normalizedDocument;
    }

    /// <summary>
    /// Sources are scanned in the order bindings, child policies, options, registry; that order
    /// decides each account's display name.
    /// </summary>
    private (IReadOnlyList<LocalChildAccount> childAccounts, IReadOnlyDictionary<string, IReadOnlyList<string>> sourcesBySid) ResolveBuiltInDefaultChildAccounts(PolicyFileDocument policyDocument)
    {
        var accountsBySid = new Dictionary<string, LocalChildAccount>(StringComparer.OrdinalIgnoreCase);
        var sourcesBySid = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        foreach (var binding in policyDocument.ChildBindings ?? [])
        {
            AddLocalChildAccount(accountsBySid, sourcesBySid, binding.UserSid, binding.DisplayName, BuiltInDefaultSourceBindings);
        }

        foreach (var childPolicy in policyDocument.ChildPolicies ?? [])
        {
            AddLocalChildAccount(accountsBySid, sourcesBySid, childPolicy.UserSid, string.Empty, BuiltInDefaultSourceChildPolicies);
        }

        // Option SIDs carry no display name, so unless another source saw the SID first, the SID
        // becomes the name.
        foreach (var guardSid in _options.ChildExecutionGuardUserSids ?? [])
        {
            AddLocalChildAccount(accountsBySid, sourcesBySid, guardSid, string.Empty, BuiltInDefaultSourceOptions);
        }

        foreach (var account in ReadKeeperWatchedChildAccounts())
        {
            AddLocalChildAccount(accountsBySid, sourcesBySid, account.UserSid, account.DisplayName, BuiltInDefaultSourceRegistry);
        }

        // Sorting by name, then SID, gives a stable order for the appended bindings and policies.
        var childAccounts = accountsBySid.Values
            .OrderBy(account => account.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(account => account.UserSid, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var attributions = sourcesBySid.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<string>)pair.Value,
            StringComparer.OrdinalIgnoreCase);
        return (childAccounts, attributions);
    }

    /// <summary>
    /// Blank SIDs and the literal "Unavailable" are ignored. Each source tag is recorded once per
    /// SID. A stored name is never blank because a blank one is replaced by the SID, so the first
    /// call for a SID fixes its name and later calls only add sources.
    /// </summary>
    private static void AddLocalChildAccount(
        Dictionary<string, LocalChildAccount> accountsBySid,
        Dictionary<string, List<string>> sourcesBySid,
        string userSid,
        string displayName,
        string source)
    {
        var normalizedUserSid = userSid?.Trim();
        if (string.IsNullOrWhiteSpace(normalizedUserSid) ||
            normalizedUserSid.Equals("Unavailable", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!sourcesBySid.TryGetValue(normalizedUserSid, out var sources))
        {
            sources = [];
            sourcesBySid[normalizedUserSid] = sources;
        }

        if (!sources.Contains(source))
        {
            sources.Add(source);
        }

        var normalizedDisplayName = displayName?.Trim() ?? string.Empty;
        if (accountsBySid.TryGetValue(normalizedUserSid, out var existingAccount) &&
            (!string.IsNullOrWhiteSpace(existingAccount.DisplayName) || string.IsNullOrWhiteSpace(normalizedDisplayName)))
        {
            return;
        }

        accountsBySid[normalizedUserSid] = new LocalChildAccount(
            normalizedUserSid,
            string.IsNullOrWhiteSpace(normalizedDisplayName) ? normalizedUserSid : normalizedDisplayName);
    }

    /// <summary>
    /// SIDs and names are paired by position after blank entries are removed from each list; a SID
    /// past the end of the name list gets an empty name, which AddLocalChildAccount turns into the
    /// SID.
    /// </summary>
    private IReadOnlyList<LocalChildAccount> ReadKeeperWatchedChildAccounts()
    {
        var sids = ReadRegistryStringList("WatchedAccountSids");
        var names = ReadRegistryStringList("WatchedAccounts");
        var accounts = new List<LocalChildAccount>();
        for (var index = 0; index < sids.Count; index++)
        {
            var userSid = sids[index];
            var displayName = index < names.Count ? names[index] : string.Empty;
            if (string.IsNullOrWhiteSpace(userSid))
            {
                continue;
            }

            accounts.Add(new LocalChildAccount(userSid.Trim(), displayName.Trim()));
        }

        return accounts;
    }

    private IReadOnlyList<string> ReadRegistryStringList(string valueName)
    {
        // A null result from the store counts as an empty list; blank values are dropped and the
        // rest trimmed.
        return (_registryStore.ReadMultiString(@"SOFTWARE\SolleTor\KeeperRS", valueName) ?? [])
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .ToArray();
    }

    private sealed record LocalChildAccount(string UserSid, string DisplayName);

    /// <summary>
    /// Trims each field and maps null to empty, so SID comparisons elsewhere see clean values.
    /// </summary>
    private static PolicyChildBindingEntry NormalizeChildBindingEntry(PolicyChildBindingEntry childBindingEntry)
    {
        return new PolicyChildBindingEntry
        {
            ChildId = childBindingEntry.ChildId?.Trim() ?? string.Empty,
            UserSid = childBindingEntry.UserSid?.Trim() ?? string.Empty,
            DisplayName = childBindingEntry.DisplayName?.Trim() ?? string.Empty
        };
    }

    /// <summary>
    /// ScreenTime is never null afterwards, so BuildSnapshot can test HasAnyLimits directly; the
    /// path-class, unknown-app, unknown-web, class-default and web-category fields pass through
    /// unchanged.
    /// </summary>
    private static ChildPolicyEntry NormalizeChildPolicyEntry(ChildPolicyEntry childPolicyEntry)
    {
        return new ChildPolicyEntry
        {
            UserSid = childPolicyEntry.UserSid?.Trim() ?? string.Empty,
            ScreenTime = childPolicyEntry.ScreenTime ?? new ScreenTimePolicy(),
            Policies = childPolicyEntry.Policies ?? [],
            CompiledTimeLimitPolicies = childPolicyEntry.CompiledTimeLimitPolicies ?? [],
            // Drop any null/empty weekday slots from daily_overrides as defense-in-depth —
            // the backend prunes empty slots, but a tampered or legacy cache file could still
            // carry a literal JSON null where OverridesForWeekday would otherwise NRE.
            DailyOverrides = (childPolicyEntry.DailyOverrides ?? [])
                .Where(entry => entry is not null)
                .ToList(),
            PathClassPolicies = childPolicyEntry.PathClassPolicies,
            DefaultUnknownAppPolicy = childPolicyEntry.DefaultUnknownAppPolicy,
            DefaultUnknownWebPolicy = childPolicyEntry.DefaultUnknownWebPolicy,
            ClassDefaultPolicies = childPolicyEntry.ClassDefaultPolicies,
            WebDomainCategories = childPolicyEntry.WebDomainCategories
        };
    }

    /// <summary>
    /// CachedAtUtc is set only when missing, so a document already stamped keeps its time.
    /// </summary>
    private static PolicyFileDocument NormalizeForPersistence(PolicyFileDocument policyDocument)
    {
        var normalizedDocument = NormalizeDocument(policyDocument);
        normalizedDocument.CachedAtUtc ??= DateTimeOffset.UtcNow;
        return normalizedDocument;
    }

    /// <summary>
    /// Envelope returned by <c>GET /v1/monitor/policies</c>.
    /// Shape: { "device_id": "...", "policy_revision": 1, "policy_updated_at": "...",
    ///           "policy_hash": "...", "policy_bundle": { "default_policies": [...], "child_policies": [...] } }
    /// Distinguished from the cache format (a root-level PolicyFileDocument) by the presence of the policy_bundle key.
    /// </summary>
    private sealed class RemotePolicyResponseEnvelope
    {
        [JsonPropertyName("device_id")]
        public string DeviceId { get; set; }

        [JsonPropertyName("policy_revision")]
        public long? PolicyRevision { get; set; }

        [JsonPropertyName("policy_updated_at")]
        public DateTimeOffset? PolicyUpdatedAt { get; set; }

        [JsonPropertyName("policy_hash")]
        public string PolicyHash { get; set; }

        [JsonPropertyName("policy_bundle")]
        public RemotePolicyBundle PolicyBundle { get; set; }
    }

    /// <summary>
    /// Lists start empty so absent keys deserialize to empty lists; an explicit JSON null still
    /// yields null, which the mapping in ParseDocument replaces with an empty list.
    /// </summary>
    private sealed class RemotePolicyBundle
    {
        [JsonPropertyName("child_bindings")]
        public List<PolicyChildBindingEntry> ChildBindings { get; set; } = [];

        [JsonPropertyName("policy_groups")]
        public List<PolicyGroupSummaryEntry> PolicyGroups { get; set; } = [];

        [JsonPropertyName("default_policies")]
        public List<AppPolicy> DefaultPolicies { get; set; } = [];

        [JsonPropertyName("child_policies")]
        public List<ChildPolicyEntry> ChildPolicies { get; set; } = [];
    }
}
