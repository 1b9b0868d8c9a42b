// In-memory state of the remote API stand-in (see Program.cs): parent accounts and sessions,
// child profiles and the policies parents set, devices with their tokens, child bindings, policy
// revisions, queued commands and what they upload, pairing codes, Keeper reports.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolleTor.Keeper.DeviceIdentity;

namespace RemoteApiStub;

public sealed class RemoteApiState
{
    public static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(1);
    private static readonly TimeSpan AccessLifetime = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);
    private static readonly TimeSpan CheckClockSkew = TimeSpan.FromMinutes(5);

    private readonly object _gate = new();
    private readonly Dictionary<string, Parent> _parents = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (Parent Parent, DateTimeOffset ExpiresAt)> _sessions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Child> _children = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Device> _devices = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Pairing> _pairingsByCode = new(StringComparer.Ordinal);
    private readonly List<Pairing> _claims = [];

    public RemoteApiState(string? seedParentEmail = null, string? seedParentPassword = null)
    {
        if (!string.IsNullOrWhiteSpace(seedParentEmail) && !string.IsNullOrEmpty(seedParentPassword))
        {
            SignUp(seedParentEmail, "Parent", seedParentPassword);
        }
    }

    /// <summary>Creates the account and signs it in; null when a field is missing or the email is taken.</summary>
    public string? SignUp(string? email, string? name, string? password)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(name) || string.IsNullOrEmpty(password))
        {
            return null;
        }
        lock (_gate)
        {
            if (_parents.ContainsKey(email.Trim()))
            {
                return null;
            }
            var salt = RandomNumberGenerator.GetBytes(16);
            var parent = new Parent(NewId("par"), email.Trim(), salt, Hash(password, salt));
            _parents[parent.Email] = parent;
            return NewSession(parent);
        }
    }

    public string? SignIn(string? email, string? password)
    {
        lock (_gate)
        {
            return email is not null && password is not null
                && _parents.TryGetValue(email.Trim(), out var parent)
                && CryptographicOperations.FixedTimeEquals(parent.PasswordHash, Hash(password, parent.Salt))
                ? NewSession(parent)
                : null;
        }
    }

    public void SignOut(string? token)
    {
        lock (_gate)
        {
            _sessions.Remove(token ?? string.Empty);
        }
    }

    public Parent? ParentOf(string? token)
    {
        lock (_gate)
        {
            return token is not null && _sessions.TryGetValue(token, out var session) && session.ExpiresAt > DateTimeOffset.UtcNow
                ? session.Parent
                : null;
        }
    }

    public IReadOnlyList<object> ChildrenOf(Parent parent)
    {
        lock (_gate)
        {
            return _children.Values.Where(child => child.ParentId == parent.Id)
                .Select(child => (object)new
                {
                    child.Id,
                    child.DisplayName,
                    PrimaryPlatformId = _devices.Values.SelectMany(device => device.Bindings)
                        .Where(binding => binding.Value == child.Id).Select(binding => binding.Key).FirstOrDefault()
                })
                .ToList();
        }
    }

    public object CreateChild(Parent parent, string displayName)
    {
        lock (_gate)
        {
            var child = AddChild(parent, displayName.Trim());
            return new { child.Id, child.DisplayName };
        }
    }

    public string? WebMonitoringOf(Parent parent, string childId)
    {
        lock (_gate)
        {
            return _children.TryGetValue(childId, out var child) && child.ParentId == parent.Id ? child.WebMonitoring : null;
        }
    }

    /// <summary>A six-digit code the device types in; it expires after <paramref name="lifetime"/>.</summary>
    public string CreatePairingCode(Parent parent, TimeSpan lifetime)
    {
        lock (_gate)
        {
            string code;
            do
            {
                code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            }
            while (_pairingsByCode.ContainsKey(code));
            _pairingsByCode[code] = new Pairing(parent, DateTimeOffset.UtcNow + lifetime);
            return code;
        }
    }

    /// <summary>The claim token, or null for an unknown, expired or already claimed code.</summary>
    public string? Claim(string? code, string? deviceName, string? publicKeyPem)
    {
        lock (_gate)
        {
            if (code is null || !_pairingsByCode.TryGetValue(code.Trim(), out var pairing)
                || pairing.ClaimToken is not null || pairing.IsExpired)
            {
                return null;
            }
            pairing.ClaimToken = NewToken();
            pairing.DeviceName = deviceName ?? string.Empty;
            pairing.PublicKeyPem = (publicKeyPem ?? string.Empty).Trim();
            _claims.Add(pairing);
            return pairing.ClaimToken;
        }
    }

    /// <summary>The parent's decision on a claimed code; returns an error code, or null when done.</summary>
    public string? Decide(Parent parent, string code, bool approve, string? childId)
    {
        lock (_gate)
        {
            if (!_pairingsByCode.TryGetValue(code, out var pairing) || pairing.Parent != parent)
            {
                return "unknown_code";
            }
            if (pairing.ClaimToken is null || pairing.Decided || pairing.IsExpired)
            {
                return "not_pending";
            }
            if (approve)
            {
                pairing.Device = AddDevice(parent, pairing.DeviceName, pairing.PublicKeyPem);
                pairing.Child = childId is not null && _children.TryGetValue(childId, out var child) && child.ParentId == parent.Id ? child : null;
            }
            pairing.Decided = true;
            return null;
        }
    }

    /// <summary>Status by claim token; waiting reads "claimed_pending_approval" here.</summary>
    public object? PairingStatus(string claimToken)
    {
        lock (_gate)
        {
            var pairing = _claims.FirstOrDefault(claim => claim.ClaimToken == claimToken);
            return pairing is null ? null : StatusOf(pairing, "claimed_pending_approval");
        }
    }

    /// <summary>Status by the device's key, proven by a signed timestamp; waiting reads "pending" here.</summary>
    public object? CheckPairing(string? publicKeyPem, long signedAt, string? signature)
    {
        if (publicKeyPem is null || signature is null
            || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - signedAt) > CheckClockSkew.TotalSeconds
            || !Verifies(publicKeyPem, DeviceProof.BuildPairingCheckMessage(signedAt), signature))
        {
            return null;
        }
        lock (_gate)
        {
            var pairing = _claims.LastOrDefault(claim => claim.PublicKeyPem == publicKeyPem.Trim());
            return pairing is null ? new { Status = "not_found" } : StatusOf(pairing, "pending");
        }
    }

    public object Enroll(Parent parent, BindRequest body)
    {
        lock (_gate)
        {
            var device = AddDevice(parent, body.DeviceName ?? string.Empty, body.PublicKeyPem!.Trim());
            Bind(device, body);
            return Tokens(device);
        }
    }

    /// <summary>
    /// Binds each SID to the linked child of this parent, else to the child it is already bound to,
    /// else to a new child named by its nickname; a "sites" or "off" level is set on the child.
    /// </summary>
    public IReadOnlyList<(string Sid, string ChildId)> Bind(Device device, BindRequest body)
    {
        lock (_gate)
        {
            var bound = new List<(string, string)>();
            foreach (var sid in (body.ChildWindowsSids ?? []).Select(sid => sid.Trim()).Where(sid => sid.Length > 0).Distinct())
            {
                var child = body.ChildLinks?.GetValueOrDefault(sid) is { } link && _children.TryGetValue(link, out var linked) && linked.ParentId == device.Parent.Id
                    ? linked
                    : device.Bindings.TryGetValue(sid, out var current) ? _children[current]
                    : AddChild(device.Parent, body.ChildNicknames?.GetValueOrDefault(sid) ?? sid);
                if (body.ChildWebMonitoring?.GetValueOrDefault(sid) is "sites" or "off")
                {
                    child.WebMonitoring = body.ChildWebMonitoring[sid];
                }
                device.Bindings[sid] = child.Id;
                bound.Add((sid, child.Id));
            }
            return bound;
        }
    }

    /// <summary>The device for a live access token, when it is the device the path names.</summary>
    public Device? DeviceOf(string? accessToken, string deviceId)
    {
        lock (_gate)
        {
            return _devices.TryGetValue(deviceId, out var device) && device.AccessToken == accessToken
                && device.AccessTokenExpiresAt > DateTimeOffset.UtcNow ? device : null;
        }
    }

    /// <summary>
    /// The device's policy envelope. The revision goes up whenever the bundle (bindings and the
    /// bound children's policies) differs from the one last handed out.
    /// </summary>
    public object PolicyOf(Device device)
    {
        lock (_gate)
        {
            var bindings = device.Bindings.Select(binding => (Sid: binding.Key, Child: _children[binding.Value])).ToList();
            var bundle = new Dictionary<string, object>
            {
                ["child_bindings"] = bindings.Select(binding => new Dictionary<string, string>
                {
                    ["child_id"] = binding.Child.Id,
                    ["user_sid"] = binding.Sid,
                    ["display_name"] = binding.Child.DisplayName
                }).ToList(),
                ["child_policies"] = bindings.Select(binding => ChildPolicyOf(binding.Sid, binding.Child)).ToList()
            };
            var hash = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(bundle))).ToLowerInvariant();
            if (hash != device.PolicyHash)
            {
                device.PolicyHash = hash;
                device.PolicyRevision++;
                device.PolicyUpdatedAt = DateTimeOffset.UtcNow;
            }

            return new { DeviceId = device.Id, device.PolicyRevision, device.PolicyUpdatedAt, device.PolicyHash, PolicyBundle = bundle };
        }
    }

    /// <summary>The parent's policy for a child (screen_time, policies, ... as the device reads them).</summary>
    public bool SetChildPolicy(Parent parent, string childId, JsonElement policy)
    {
        lock (_gate)
        {
            if (policy.ValueKind != JsonValueKind.Object || !_children.TryGetValue(childId, out var child) || child.ParentId != parent.Id)
            {
                return false;
            }

            child.Policy = policy.Clone();
            return true;
        }
    }

    /// <summary>Queues a command for the device; it is handed out until the device reports its result.</summary>
    public Guid QueueCommand(Device device, string commandType, JsonElement payload)
    {
        lock (_gate)
        {
            var command = new QueuedCommand(Guid.NewGuid(), commandType,
                payload.ValueKind == JsonValueKind.Undefined ? JsonDocument.Parse("{}").RootElement : payload.Clone());
            device.Commands.Add(command);
            return command.CommandId;
        }
    }

    public object PendingCommands(Device device, int limit)
    {
        lock (_gate)
        {
            return new
            {
                Commands = device.Commands.Where(command => command.Result is null).Take(Math.Max(1, limit))
                    .Select(command => new { command.CommandId, command.CommandType, command.Payload }).ToList()
            };
        }
    }

    public bool CompleteCommand(Device device, Guid commandId, JsonElement result)
    {
        lock (_gate)
        {
            var command = device.Commands.FirstOrDefault(item => item.CommandId == commandId);
            if (command is null)
            {
                return false;
            }

            command.Result = result.Clone();
            return true;
        }
    }

    /// <summary>Keeps an upload (usage, observations, local accounts, events, guidance acks, time requests) by kind.</summary>
    public void Receive(Device device, string kind, JsonElement body)
    {
        lock (_gate)
        {
            if (!device.Uploads.TryGetValue(kind, out var list))
            {
                device.Uploads[kind] = list = [];
            }

            list.Add(body.Clone());
        }
    }

    /// <summary>Counts the events of a batch whose ids this device has not sent before.</summary>
    public (int Accepted, int Duplicates) IngestEvents(Device device, JsonElement batch)
    {
        Receive(device, "events", batch);
        lock (_gate)
        {
            var ids = Items(batch, "events").Select(item => Text(item, "event_id")).ToList();
            var accepted = ids.Count(id => id is not null && device.EventIds.Add(id));
            return (accepted, ids.Count - accepted);
        }
    }

    /// <summary>The SIDs of a local-account report that no earlier report of this device named.</summary>
    public List<string> IngestLocalAccounts(Device device, JsonElement batch)
    {
        Receive(device, "local-accounts", batch);
        lock (_gate)
        {
            return Items(batch, "accounts").Select(item => Text(item, "sid")).OfType<string>()
                .Where(sid => device.KnownSids.Add(sid)).ToList();
        }
    }

    /// <summary>New tokens for a device's live refresh token; the refresh token rotates.</summary>
    public object? Refresh(string? deviceId, string? refreshToken)
    {
        lock (_gate)
        {
            if (deviceId is null || !_devices.TryGetValue(deviceId, out var device) || refreshToken is null
                || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(refreshToken), Encoding.UTF8.GetBytes(device.RefreshToken)))
            {
                return null;
            }

            device.AccessToken = NewToken();
            device.AccessTokenExpiresAt = DateTimeOffset.UtcNow + AccessLifetime;
            device.RefreshToken = NewToken();
            return Tokens(device);
        }
    }

    private static Dictionary<string, object?> ChildPolicyOf(string sid, Child child)
    {
        var policy = child.Policy is { } set
            ? set.EnumerateObject().ToDictionary(property => property.Name, property => (object?)property.Value)
            : [];
        policy["user_sid"] = sid;
        policy["web_monitoring"] = child.WebMonitoring;
        return policy;
    }

    private static IEnumerable<JsonElement> Items(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var items) && items.ValueKind == JsonValueKind.Array
            ? items.EnumerateArray()
            : [];

    private static string? Text(JsonElement item, string name) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    public void AddReport(Device device, JsonElement report)
    {
        lock (_gate)
        {
            device.Reports.Add(report.Clone());
        }
    }

    /// <summary>Looks a device up by id (tests read its tokens and reports).</summary>
    public Device? FindDevice(string deviceId)
    {
        lock (_gate)
        {
            return _devices.GetValueOrDefault(deviceId);
        }
    }

    private object StatusOf(Pairing pairing, string waiting)
    {
        if (!pairing.Decided)
        {
            return new { Status = pairing.IsExpired ? "expired" : waiting };
        }
        if (pairing.Device is not { } device)
        {
            return new { Status = "rejected" };
        }
        // The tokens are handed out once; later reads see the device as paired.
        if (pairing.TokensDelivered)
        {
            return new { Status = "paired", DeviceId = device.Id };
        }
        pairing.TokensDelivered = true;
        return new
        {
            Status = "approved",
            DeviceId = device.Id,
            device.AccessToken,
            AccessTokenExpiresInSeconds = (long)AccessLifetime.TotalSeconds,
            device.RefreshToken,
            RefreshTokenExpiresInSeconds = (long)RefreshLifetime.TotalSeconds,
            ChildId = pairing.Child?.Id,
            ChildName = pairing.Child?.DisplayName
        };
    }

    private static object Tokens(Device device) => new
    {
        DeviceId = device.Id,
        device.AccessToken,
        AccessTokenExpiresInSeconds = (long)AccessLifetime.TotalSeconds,
        device.RefreshToken,
        RefreshTokenExpiresInSeconds = (long)RefreshLifetime.TotalSeconds
    };

    private Child AddChild(Parent parent, string displayName)
    {
        var child = new Child(NewId("chd"), parent.Id, displayName);
        _children[child.Id] = child;
        return child;
    }

    private Device AddDevice(Parent parent, string name, string publicKeyPem)
    {
        var device = new Device(NewId("dev"), parent, name, publicKeyPem)
        {
            AccessToken = NewToken(),
            AccessTokenExpiresAt = DateTimeOffset.UtcNow + AccessLifetime,
            RefreshToken = NewToken()
        };
        _devices[device.Id] = device;
        return device;
    }

    private string NewSession(Parent parent)
    {
        var token = NewToken();
        _sessions[token] = (parent, DateTimeOffset.UtcNow + SessionLifetime);
        return token;
    }

    private static bool Verifies(string publicKeyPem, string message, string signature)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            return key.VerifyData(Encoding.UTF8.GetBytes(message), Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or CryptographicException)
        {
            return false;
        }
    }

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    private static string NewId(string prefix) => prefix + "_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();

    private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public sealed record Parent(string Id, string Email, byte[] Salt, byte[] PasswordHash);

    public sealed record Child(string Id, string ParentId, string DisplayName)
    {
        public string WebMonitoring { get; set; } = "sites";
        public JsonElement? Policy { get; set; }
    }

    public sealed record Device(string Id, Parent Parent, string Name, string PublicKeyPem)
    {
        public string AccessToken { get; set; } = string.Empty;
        public DateTimeOffset AccessTokenExpiresAt { get; set; }
        public string RefreshToken { get; set; } = string.Empty;
        public Dictionary<string, string> Bindings { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<JsonElement> Reports { get; } = [];
        public long PolicyRevision { get; set; }
        public string PolicyHash { get; set; } = string.Empty;
        public DateTimeOffset? PolicyUpdatedAt { get; set; }
        public List<QueuedCommand> Commands { get; } = [];
        public Dictionary<string, List<JsonElement>> Uploads { get; } = new(StringComparer.Ordinal);
        public HashSet<string> EventIds { get; } = new(StringComparer.Ordinal);
        public HashSet<string> KnownSids { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed record QueuedCommand(Guid CommandId, string CommandType, JsonElement Payload)
    {
        public JsonElement? Result { get; set; }
    }

    private sealed class Pairing(Parent parent, DateTimeOffset expiresAt)
    {
        public Parent Parent { get; } = parent;
        public string? ClaimToken { get; set; }
        public string DeviceName { get; set; } = string.Empty;
        public string PublicKeyPem { get; set; } = string.Empty;
        public bool Decided { get; set; }
        public Device? Device { get; set; }
        public Child? Child { get; set; }
        public bool TokensDelivered { get; set; }
        public bool IsExpired => !Decided && DateTimeOffset.UtcNow > expiresAt;
    }
}
