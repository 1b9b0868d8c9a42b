/*
 * Makes sure the monitor policy JSON file has a child binding and a child screen-time policy for
 * each selected Windows account, filling in defaults without replacing values already set.
 * Accounts are normalized and de-duplicated, the policy root is loaded or created, and missing
 * top-level fields are filled. Each account's entries in child_bindings and child_policies are
 * then added or completed, matched by user_sid. The result is compared as text with the file, and
 * only a difference causes a write, through a temporary file swapped into place.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolleTor.Keeper.Windows;

public static class SolleTorMonitorPolicyBootstrapper
{
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// 8 * 60 = 480 minutes, which the success message reports as 8 hours.
    /// </summary>
    public const int DefaultDeviceDailyLimitMinutes = 8 * 60;

    public static SolleTorMonitorPolicyBootstrapResult EnsureDefaultChildPolicies(
        IEnumerable<SolleTorMonitorPolicyChildAccount> childAccounts,
        KeeperWindowsOptions? options = null)
    {
        // Accounts are trimmed and blank SIDs are dropped. SIDs that differ only in case collapse
        // to their first occurrence, so each SID gets at most one binding and one policy.
        var accounts = childAccounts
            .Select(NormalizeChildAccount)
            .Where(account => !string.IsNullOrWhiteSpace(account.Sid))
            .GroupBy(account => account.Sid, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        if (accounts.Count == 0)
        {
            return new SolleTorMonitorPolicyBootstrapResult(
                ResolvePolicyFilePath(options),
                false,
                0,
                "No child accounts with Windows SIDs were selected.");
        }

        var policyFilePath = ResolvePolicyFilePath(options);
        // A missing file reads as an empty string, which LoadPolicyRoot turns into a fresh root.
        // Invalid JSON in an existing file makes JsonNode.Parse throw out of this method.
        var existing = File.Exists(policyFilePath) ? File.ReadAllText(policyFilePath) : string.Empty;
        var root = LoadPolicyRoot(existing);
        EnsureTopLevelDefaults(root);

        var childBindings = GetOrCreateArray(root, "child_bindings");
        var childPolicies = GetOrCreateArray(root, "child_policies");

        foreach (var account in accounts)
        {
            EnsureChildBinding(childBindings, account);
            EnsureChildPolicy(childPolicies, account);
        }

        var updated = root.ToJsonString(WriteOptions) + Environment.NewLine;
        // Ordinal text comparison. A file with the same data but other formatting, such as compact
        // JSON or no trailing newline, counts as changed and is rewritten in indented form.
        var changed = !string.Equals(existing, updated, StringComparison.Ordinal);
        if (!changed)
        {
            return new SolleTorMonitorPolicyBootstrapResult(
                policyFilePath,
                false,
                accounts.Count,
                "Default child screen-time policies already exist.");
        }

        var directory = Path.GetDirectoryName(policyFilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The unique name sits beside the target, for example policy.json.<32 hex digits>.tmp.
        var tempPath = policyFilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tempPath, updated);
            if (File.Exists(policyFilePath))
            {
                // Replace swaps the content in without a backup copy. Move covers the first write,
                // since Replace needs an existing destination.
                File.Replace(tempPath, policyFilePath, null, true);
            }
            else
            {
                File.Move(tempPath, policyFilePath);
            }
        }
        finally
        {
            // The temporary file is left only when the write or the swap threw.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }

        return new SolleTorMonitorPolicyBootstrapResult(
            policyFilePath,
            true,
            accounts.Count,
            $"Wrote default {DefaultDeviceDailyLimitMinutes / 60} hour child screen-time policies.");
    }

    private static string ResolvePolicyFilePath(KeeperWindowsOptions? options)
    {
        return (options ?? new KeeperWindowsOptions()).ResolvePolicyPath();
    }

    private static JsonObject LoadPolicyRoot(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return CreateEmptyPolicyRoot();
        }

        // An object root is kept as a clone with all its properties. A bare array becomes the
        // default_policies of a new root, and any other JSON value gives an empty root.
        return JsonNode.Parse(json) switch
        {
            JsonObject root => (JsonObject)root.DeepClone(),
            JsonArray defaultPolicies => CreateEmptyPolicyRoot(defaultPolicies),
            _ => CreateEmptyPolicyRoot(),
        };
    }

    private static JsonObject CreateEmptyPolicyRoot(JsonArray? defaultPolicies = null)
    {
        return new JsonObject
        {
            ["device_id"] = string.Empty,
            ["policy_revision"] = 0,
            ["policy_updated_at"] = null,
            ["policy_hash"] = string.Empty,
            ["cached_at_utc"] = null,
            ["child_bindings"] = new JsonArray(),
            ["policy_groups"] = new JsonArray(),
            ["default_policies"] = defaultPolicies?.DeepClone() as JsonArray ?? new JsonArray(),
            ["child_policies"] = new JsonArray()
        };
    }

    /// <summary>
    /// On a JsonObject, ??= assigns only when the property is missing or null, so present values
    /// are kept. A fresh root has a null cached_at_utc, which therefore gets the current time.
    /// </summary>
    private static void EnsureTopLevelDefaults(JsonObject root)
    {
        root["device_id"] ??= string.Empty;
        root["policy_revision"] ??= 0;
        root["policy_hash"] ??= string.Empty;
        root["child_bindings"] ??= new JsonArray();
        root["policy_groups"] ??= new JsonArray();
        root["default_policies"] ??= new JsonArray();
        root["child_policies"] ??= new JsonArray();
        root["cached_at_utc"] ??= DateTimeOffset.UtcNow;
    }

    private static JsonArray GetOrCreateArray(JsonObject root, string propertyName)
    {
        // A property holding a non-array value is replaced by a new empty array.
        if (root[propertyName] is JsonArray array)
        {
            return array;
        }

        array = [];
        root[propertyName] = array;
        return array;
    }

    private static void EnsureChildBinding(JsonArray bindings, SolleTorMonitorPolicyChildAccount account)
    {
        // A new SID gets a full binding. An existing binding only has a blank child_id or
        // display_name filled in.
        var existing = FindObjectByUserSid(bindings, account.Sid);
        if (existing is null)
        {
            bindings.Add(new JsonObject
            {
                ["child_id"] = CreateLocalChildId(account),
                ["user_sid"] = account.Sid,
                ["display_name"] = account.DisplayName
            });
            return;
        }

        if (string.IsNullOrWhiteSpace(GetString(existing, "child_id")))
        {
            existing["child_id"] = CreateLocalChildId(account);
        }

        if (string.IsNullOrWhiteSpace(GetString(existing, "display_name")))
        {
            existing["display_name"] = account.DisplayName;
        }
    }

    private static void EnsureChildPolicy(JsonArray childPolicies, SolleTorMonitorPolicyChildAccount account)
    {
        // A new SID gets a full default policy with the 480-minute device limit. Existing entries
        // keep their values and only gain missing fields.
        var existing = FindObjectByUserSid(childPolicies, account.Sid);
        if (existing is null)
        {
            childPolicies.Add(new JsonObject
            {
                ["user_sid"] = account.Sid,
                ["screen_time"] = new JsonObject
                {
                    ["device_daily_limit_minutes"] = DefaultDeviceDailyLimitMinutes,
                    ["global_daily_limit_minutes"] = null,
                    ["devices"] = new JsonArray()
                },
                ["policies"] = new JsonArray(),
                ["compiled_time_limit_policies"] = new JsonArray(),
                ["daily_overrides"] = new JsonArray()
            });
            return;
        }

        // Stores the trimmed SID, which may differ in case from the stored one because lookup
        // ignores case.
        existing["user_sid"] = account.Sid;
        // A screen_time that is missing or not an object is replaced by an empty object.
        if (existing["screen_time"] is not JsonObject screenTime)
        {
            screenTime = [];
            existing["screen_time"] = screenTime;
        }
        screenTime!["device_daily_limit_minutes"] ??= DefaultDeviceDailyLimitMinutes;
        // Assigning null still adds an absent key, so the field always appears, as null when
        // unset.
        screenTime["global_daily_limit_minutes"] ??= null;
        screenTime["devices"] ??= new JsonArray();
        existing["policies"] ??= new JsonArray();
        existing["compiled_time_limit_policies"] ??= new JsonArray();
        existing["daily_overrides"] ??= new JsonArray();
    }

    /// <summary>
    /// Returns the first object whose user_sid matches ignoring case, skipping items that are not
    /// objects.
    /// </summary>
    private static JsonObject? FindObjectByUserSid(JsonArray array, string sid)
    {
        foreach (var item in array)
        {
            if (item is JsonObject obj
                && string.Equals(GetString(obj, "user_sid"), sid, StringComparison.OrdinalIgnoreCase))
            {
                return obj;
            }
        }

        return null;
    }

    private static string GetString(JsonObject obj, string propertyName)
    {
        return obj[propertyName]?.GetValue<string>() ?? string.Empty;
    }

    private static string CreateLocalChildId(SolleTorMonitorPolicyChildAccount account)
    {
        return "local:" + account.Sid;
    }

    /// <summary>
    /// A blank display name falls back to the trimmed user name, then to the SID. So "  kid  " with
    /// no display name yields display name "kid".
    /// </summary>
    private static SolleTorMonitorPolicyChildAccount NormalizeChildAccount(SolleTorMonitorPolicyChildAccount account)
    {
        var userName = account.UserName.Trim();
        var sid = account.Sid.Trim();
        var displayName = string.IsNullOrWhiteSpace(account.DisplayName) ? userName : account.DisplayName.Trim();
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = sid;
        }

        return new SolleTorMonitorPolicyChildAccount(userName, sid, displayName);
    }
}

public sealed record SolleTorMonitorPolicyChildAccount(
    string UserName,
    string Sid,
    string DisplayName = "");

public sealed record SolleTorMonitorPolicyBootstrapResult(
    string PolicyFilePath,
    bool Updated,
    int ChildPolicyCount,
    string Message);
