/*
 * Answers per-user policy questions from a fixed set of app and screen-time policies. Default
 * policies apply to everyone, and per-user child policies keyed by userSid replace defaults with
 * the same key; lookups try the user's entries before the defaults. The constructor builds
 * everything up front: tracking-key indexes, the set of monitored app names, and a wider set of
 * process names that also holds process_name_equals matcher values. It also sets a flag for
 * package-identity matchers. After construction no field is reassigned, and the merge queries
 * build a fresh dictionary on each call.
 */
using SolleTor.Keeper.MR.Models;

namespace SolleTor.Keeper.MR.Services;

public sealed class PolicySnapshot
{
    /// <summary>
    /// Supplied by the caller and kept as given, so their key comparer is the caller's; the
    /// tracking-key indexes below are derived from them and always compare case-insensitively.
    /// </summary>
    private readonly IReadOnlyDictionary<string, AppPolicy> _defaultPoliciesByExecutable;
    private readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, AppPolicy>> _childPoliciesByUserByExecutable;
    private readonly IReadOnlyDictionary<string, AppPolicy> _defaultPoliciesByTrackingKey;
    private readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, AppPolicy>> _childPoliciesByUserByTrackingKey;
    private readonly IReadOnlyDictionary<string, ScreenTimePolicy> _screenTimePoliciesByUser;
    /// <summary>
    /// _monitoredApps holds only dictionary keys; _monitoredProcessNames is a superset that adds
    /// process_name_equals matcher values.
    /// </summary>
    private readonly HashSet<string> _monitoredApps;
    private readonly HashSet<string> _monitoredProcessNames;
    private readonly bool _hasPackageIdentityPolicies;
    private const string ProcessNameEqualsMatcher = "process_name_equals";
    private const string PackageNameEqualsMatcher = "package_name_equals";
    private const string PackageNamePrefixMatcher = "package_name_prefix";
    private const string DesktopIdEqualsMatcher = "desktop_id_equals";

    /// <summary>
    /// Shared instance with no policies: both name sets are empty, PolicyEntryCount is 0 and
    /// HasPackageIdentityPolicies is false.
    /// </summary>
    public static PolicySnapshot Empty { get; } = new(
        new Dictionary<string, AppPolicy>(StringComparer.OrdinalIgnoreCase),
        new Dictionary<string, IReadOnlyDictionary<string, AppPolicy>>(StringComparer.OrdinalIgnoreCase),
        new Dictionary<string, ScreenTimePolicy>(StringComparer.OrdinalIgnoreCase));

    public PolicySnapshot(
        IReadOnlyDictionary<string, AppPolicy> defaultPolicies,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, AppPolicy>> childPolicies,
        IReadOnlyDictionary<string, ScreenTimePolicy> screenTimePoliciesByUser)
    {
        _defaultPoliciesByExecutable = defaultPolicies;
        _childPoliciesByUserByExecutable = childPolicies;
        // Both tracking-key indexes are built once here from the dictionary values, into new
        // dictionaries.
        _defaultPoliciesByTrackingKey = BuildPoliciesByTrackingKey(_defaultPoliciesByExecutable.Values);
        _childPoliciesByUserByTrackingKey = _childPoliciesByUserByExecutable.ToDictionary(
            pair => pair.Key,
            pair => BuildPoliciesByTrackingKey(pair.Value.Values),
            StringComparer.OrdinalIgnoreCase);
        _screenTimePoliciesByUser = screenTimePoliciesByUser;
        // Monitored apps are the union of the default keys and every user's keys, so a name
        // configured for one user counts as monitored regardless of user.
        _monitoredApps = new HashSet<string>(_defaultPoliciesByExecutable.Keys, StringComparer.OrdinalIgnoreCase);

        foreach (var policiesForUser in _childPoliciesByUserByExecutable.Values)
        {
            _monitoredApps.UnionWith(policiesForUser.Keys);
        }

        // Start from the app names, then add the normalized value of each non-blank
        // process_name_equals matcher found in any default or child policy.
        _monitoredProcessNames = new HashSet<string>(_monitoredApps, StringComparer.OrdinalIgnoreCase);
        foreach (var policy in EnumerateAllPolicies())
        {
            foreach (var matcher in policy.Matchers ?? [])
            {
                if (matcher.Type.Equals(ProcessNameEqualsMatcher, StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(matcher.Value))
                {
                    _monitoredProcessNames.Add(AppPolicy.NormalizeAppName(matcher.Value));
                }

                // Any non-blank package-name or desktop-id matcher in any policy sets the flag;
                // nothing clears it.
                if (IsPackageIdentityMatcher(matcher.Type) && !string.IsNullOrWhiteSpace(matcher.Value))
                {
                    _hasPackageIdentityPolicies = true;
                }
            }
        }
    }

    public IReadOnlyCollection<string> MonitoredApps => _monitoredApps;
    public IReadOnlyCollection<string> MonitoredProcessNames => _monitoredProcessNames;
    public bool HasPackageIdentityPolicies => _hasPackageIdentityPolicies;

    private IEnumerable<AppPolicy> EnumerateAllPolicies()
    {
        foreach (var policy in _defaultPoliciesByExecutable.Values)
        {
            yield return policy;
        }

        foreach (var policiesForUser in _childPoliciesByUserByExecutable.Values)
        {
            foreach (var policy in policiesForUser.Values)
            {
                yield return policy;
            }
        }
    }

    /// <summary>
    /// Counts defaults, every per-user entry and each configured screen-time limit. For example, 3
    /// defaults, users with 2 and 1 entries, and one screen-time policy with 4 limits give 10.
    /// Limits are recounted on every read.
    /// </summary>
    public int PolicyEntryCount =>
        _defaultPoliciesByExecutable.Count +
        _childPoliciesByUserByExecutable.Values.Sum(policiesByApp => policiesByApp.Count) +
        _screenTimePoliciesByUser.Values.Sum(policy => policy.GetConfiguredLimits().Count());

    /// <summary>
    /// Checks only policy keys, not matcher-derived process names, and ignores which user is
    /// asking.
    /// </summary>
    public bool ContainsApp(string appName)
    {
        return _monitoredApps.Contains(AppPolicy.NormalizeAppName(appName));
    }

    public bool IsMonitoredProcessName(string appName)
    {
        return _monitoredProcessNames.Contains(AppPolicy.NormalizeAppName(appName));
    }

    /// <summary>
    /// The name check covers all users' policies; only if it fails are package and desktop-id
    /// matchers tried, and then only against the snapshot user's effective policies.
    /// </summary>
    public bool IsMonitoredProcess(ProcessSnapshot snapshot)
    {
        if (IsMonitoredProcessName(snapshot.AppName))
        {
            return true;
        }

        return GetEffectivePoliciesByAppKey(snapshot.UserSid).Values.Any(policy => MatchesPackageIdentity(policy, snapshot));
    }

    /// <summary>
    /// True only if some effective policy for userSid has this tracking key and matches the process
    /// either by normalized app name or by package identity. A key that normalizes to empty never
    /// matches.
    /// </summary>
    public bool MatchesTrackingKey(string userSid, string trackingKey, ProcessSnapshot snapshot)
    {
        var normalizedKey = AppPolicy.NormalizeTrackingKey(trackingKey);
        if (normalizedKey.Length == 0)
        {
            return false;
        }

        return GetEffectivePoliciesByAppKey(userSid).Values.Any(policy =>
            policy.EffectiveTrackingKey.Equals(normalizedKey, StringComparison.OrdinalIgnoreCase) &&
            (policy.NormalizedApp.Equals(AppPolicy.NormalizeAppName(snapshot.AppName), StringComparison.OrdinalIgnoreCase) ||
             MatchesPackageIdentity(policy, snapshot)));
    }

    /// <summary>
    /// Collects the normalized app name and process_name_equals values of every effective policy
    /// with this tracking key; an empty key gives an empty collection. Package matchers add nothing
    /// here.
    /// </summary>
    public IReadOnlyCollection<string> GetMonitoredProcessNamesForTrackingKey(string userSid, string trackingKey)
    {
        var normalizedKey = AppPolicy.NormalizeTrackingKey(trackingKey);
        if (normalizedKey.Length == 0)
        {
            return [];
        }

        var policies = GetEffectivePoliciesByAppKey(userSid);
        var monitoredProcessNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var policy in policies.Values)
        {
            if (!policy.EffectiveTrackingKey.Equals(normalizedKey, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            monitoredProcessNames.Add(policy.NormalizedApp);
            foreach (var matcher in policy.Matchers ?? [])
            {
                if (matcher.Type.Equals(ProcessNameEqualsMatcher, StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(matcher.Value))
                {
                    monitoredProcessNames.Add(AppPolicy.NormalizeAppName(matcher.Value));
                }
            }
        }

        return monitoredProcessNames;
    }

    /// <summary>
    /// Merges defaults and then the user's child policies into a new dictionary keyed by
    /// EffectiveAppKey, so a child entry with the same key replaces the default. A blank or unknown
    /// userSid yields defaults only.
    /// </summary>
    private IReadOnlyDictionary<string, AppPolicy> GetEffectivePoliciesByAppKey(string userSid)
    {
        var cumulative = new Dictionary<string, AppPolicy>(StringComparer.OrdinalIgnoreCase);
        foreach (var policy in _defaultPoliciesByExecutable.Values)
        {
            cumulative[policy.EffectiveAppKey] = policy;
        }

        if (!string.IsNullOrWhiteSpace(userSid) &&
            _childPoliciesByUserByExecutable.TryGetValue(userSid, out var childPolicies))
        {
            foreach (var policy in childPolicies.Values)
            {
                cumulative[policy.EffectiveAppKey] = policy;
            }
        }

        return cumulative;
    }

    private static bool IsPackageIdentityMatcher(string type)
    {
        return type.Equals(PackageNameEqualsMatcher, StringComparison.OrdinalIgnoreCase) ||
               type.Equals(PackageNamePrefixMatcher, StringComparison.OrdinalIgnoreCase) ||
               type.Equals(DesktopIdEqualsMatcher, StringComparison.OrdinalIgnoreCase);
    }

    private static bool MatchesPackageIdentity(AppPolicy policy, ProcessSnapshot snapshot)
    {
        // Matcher values are trimmed before comparing, and blank values are skipped. A null
        // PackageName or DesktopId never matches. The first matcher that matches returns true.
        foreach (var matcher in policy.Matchers ?? [])
        {
            var value = matcher.Value?.Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            if (matcher.Type.Equals(PackageNameEqualsMatcher, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(snapshot.PackageName, value, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Prefix match: a value of "abc" matches package "abc.def". The == true turns a null
            // PackageName into false.
            if (matcher.Type.Equals(PackageNamePrefixMatcher, StringComparison.OrdinalIgnoreCase) &&
                snapshot.PackageName?.StartsWith(value, StringComparison.OrdinalIgnoreCase) == true)
            {
                return true;
            }

            if (matcher.Type.Equals(DesktopIdEqualsMatcher, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(snapshot.DesktopId, value, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Looks up the normalized app name in the user's child policies first, then in defaults. On a
    /// miss it returns false and sets policy to null despite the non-nullable type.
    /// </summary>
    public bool TryGetPolicy(string userSid, string appName, out AppPolicy policy)
    {
        var normalizedApp = AppPolicy.NormalizeAppName(appName);
        if (!string.IsNullOrWhiteSpace(userSid) &&
            _childPoliciesByUserByExecutable.TryGetValue(userSid, out var policies) &&
            policies.TryGetValue(normalizedApp, out policy!))
        {
            return true;
        }

        if (_defaultPoliciesByExecutable.TryGetValue(normalizedApp, out policy!))
        {
            return true;
        }

        policy = null!;
        return false;
    }

    /// <summary>
    /// Same child-then-default order, but against the tracking-key indexes built in the
    /// constructor.
    /// </summary>
    public bool TryGetPolicyByTrackingKey(string userSid, string trackingKey, out AppPolicy policy)
    {
        var normalizedKey = AppPolicy.NormalizeAppKey(trackingKey);
        if (!string.IsNullOrWhiteSpace(userSid) &&
            _childPoliciesByUserByTrackingKey.TryGetValue(userSid, out var policies) &&
            policies.TryGetValue(normalizedKey, out policy!))
        {
            return true;
        }

        if (_defaultPoliciesByTrackingKey.TryGetValue(normalizedKey, out policy!))
        {
            return true;
        }

        policy = null!;
        return false;
    }

    /// <summary>
    /// This merge keys on EffectiveTrackingKey, unlike the app-key merge, so a child policy
    /// replaces a default with the same tracking key. The result is a new array sorted
    /// case-insensitively by display name, then by tracking key.
    /// </summary>
    public IReadOnlyList<AppPolicy> GetEffectivePoliciesForUser(string userSid)
    {
        var cumulative = new Dictionary<string, AppPolicy>(StringComparer.OrdinalIgnoreCase);
        foreach (var policy in _defaultPoliciesByTrackingKey.Values)
        {
            cumulative[policy.EffectiveTrackingKey] = policy;
        }

        if (!string.IsNullOrWhiteSpace(userSid) &&
            _childPoliciesByUserByTrackingKey.TryGetValue(userSid, out var childPolicies))
        {
            foreach (var policy in childPolicies.Values)
            {
                cumulative[policy.EffectiveTrackingKey] = policy;
            }
        }

        return cumulative.Values
            .OrderBy(policy => policy.EffectiveDisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(policy => policy.EffectiveTrackingKey, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Screen-time policies exist only per user: there is no default fallback, and a blank userSid
    /// always returns false.
    /// </summary>
    public bool TryGetScreenTimePolicy(string userSid, out ScreenTimePolicy policy)
    {
        if (!string.IsNullOrWhiteSpace(userSid) &&
            _screenTimePoliciesByUser.TryGetValue(userSid, out policy!))
        {
            return true;
        }

        policy = null!;
        return false;
    }

    public IReadOnlyList<ScreenTimeLimit> GetScreenTimeLimitsForUser(string userSid)
    {
        // The null check also covers a user whose dictionary value is null; either way the caller
        // gets an empty list rather than null.
        return TryGetScreenTimePolicy(userSid, out var policy) && policy is not null
            ? policy.GetConfiguredLimits().ToArray()
            : [];
    }

    /// <summary>
    /// Returns the first configured limit whose tracking key matches case-insensitively, in the
    /// order GetConfiguredLimits yields them. Otherwise limit is set to default and the result is
    /// false.
    /// </summary>
    public bool TryGetScreenTimeLimit(string userSid, string trackingKey, out ScreenTimeLimit limit)
    {
        var normalizedKey = AppPolicy.NormalizeTrackingKey(trackingKey);
        foreach (var candidate in GetScreenTimeLimitsForUser(userSid))
        {
            if (candidate.TrackingKey.Equals(normalizedKey, StringComparison.OrdinalIgnoreCase))
            {
                limit = candidate;
                return true;
            }
        }

        limit = default;
        return false;
    }

    /// <summary>
    /// Groups by EffectiveTrackingKey case-insensitively and keeps the last policy of each group.
    /// If "Game" and "game" both appear, whichever enumerates later stays in the index and the
    /// other is dropped.
    /// </summary>
    private static IReadOnlyDictionary<string, AppPolicy> BuildPoliciesByTrackingKey(IEnumerable<AppPolicy> policies)
    {
        return policies
            .GroupBy(policy => policy.EffectiveTrackingKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
    }
}
