/*
 * Connects a Windows install to the SolleTor remote API. It pairs the device by claim code or by a
 * signed key check, signs in or creates a parent account, and enrolls the device with child
 * Windows accounts. It also binds further children, lists children and sends safeguard reports.
 * Successful pairing and enrollment save a DeviceCredentialRecord to the credential store and
 * mirror the device id, public key and watched accounts into CompanionConfiguration, which
 * LoadSettings later reads back. Instance state links calls: sign-in, signup or
 * LoginAndEnrollAsync set an in-memory parent session that the child and enroll-with-session
 * methods require, and a claim's key pair is held for the status poll that uses the same claim
 * token. Device-authenticated calls need an access token with at least 30 seconds left, and they
 * retry once after a 401 with a re-read credential that carries a different token.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolleTor.Configuration.Abstractions;
using SolleTor.Keeper.Core.Http;
using SolleTor.Keeper.DeviceIdentity;

namespace SolleTor.Keeper.Windows;

public sealed class KeeperRemoteClient
{
    /// <summary>
    /// Applied as HttpClient.Timeout in CreateHttpClient, so it bounds each whole SendAsync through
    /// the handler chain, not each attempt inside it.
    /// </summary>
    private const int RequestTimeoutSeconds = 30;
    /// <summary>
    /// The store that pairing and enrollment save to and that DisableRemote deletes; DeviceKey also
    /// writes a key-only record here for a host that had no credential.
    /// </summary>
    private readonly DeviceCredentialStore _credentialStore;
    /// <summary>
    /// Source of an existing key for the pairing paths. It defaults to the store's LoadDeviceKey
    /// and is not readonly because the internal test constructor overwrites it after chaining.
    /// </summary>
    private Func<DeviceCredentialRecord?> _loadCredentialForPairing;
    /// <summary>
    /// Claim token and key pair from the last successful claim. KeyForApprovedPairing returns this
    /// key only when a later poll passes the exact same claim token, so the saved credential holds
    /// the private key whose public half was sent with that claim.
    /// </summary>
    private (string ClaimToken, KeyMaterial KeyMaterial)? _pendingPairingKey;
    /// <summary>
    /// Cached by the first DeviceKey call, so repeated claims and checks on one instance send the
    /// same public key.
    /// </summary>
    private KeyMaterial? _deviceKey;
    public const string PairingStatusEvent = "pairing_status";
    /// <summary>
    /// Optional sink for pairing status events; when null, RecordPairingStatus does nothing and
    /// does not track the last status.
    /// </summary>
    private readonly Action<string, IReadOnlyDictionary<string, object?>>? _recordPairingEvent;
    /// <summary>
    /// Last status sent to the event sink; an unchanged status is skipped, so polling ten times
    /// while pending emits one event.
    /// </summary>
    private string? _lastPairingStatus;
    /// <summary>
    /// Shared by every HttpClient this instance creates, through the ApiVersionHandler in the
    /// handler chain.
    /// </summary>
    private readonly ApiVersionMismatchRecorder _apiVersionMismatches;
    /// <summary>
    /// Parent session held only in memory. Sign-in, signup, a successful LoginAndEnrollAsync or
    /// UseParentSession set it, EndParentSessionAsync clears it, and RequireParentSession throws
    /// while it is null.
    /// </summary>
    private ParentSessionHandle? _parentSession;
    /// <summary>
    /// Full credential loader used by enrollment, reporting and the device-authenticated calls; it
    /// defaults to the store's Load and is replaceable through the internal constructor.
    /// </summary>
    private readonly Func<DeviceCredentialRecord?> _loadCredential;
    /// <summary>
    /// Settings source for ListBoundChildrenAsync, BindChildrenAsync and ReportSafeguardAsync; it
    /// defaults to the static LoadSettings.
    /// </summary>
    private readonly Func<KeeperRemoteSettingsSnapshot> _loadSettings = LoadSettings;

    /// <summary>
    /// The last dot-separated segment of the entry assembly name, used to
    /// pick the client path segment. Falls back to "keeper" when empty.
    /// </summary>
    internal static string HostComponent(string? entryAssemblyName)
    {
        // Example: "SolleTor.Keeper.Windows" gives "Windows"; null or a trailing dot gives
        // "keeper".
        var component = (entryAssemblyName ?? "").Split('.').Last().Trim();
        return component.Length == 0 ? "keeper" : component;
    }

    /// <summary>
    /// Uses a default DeviceCredentialStore and no version-mismatch or pairing-event sink.
    /// </summary>
    public KeeperRemoteClient()
        : this(new DeviceCredentialStore()) { }

    public KeeperRemoteClient(
        DeviceCredentialStore credentialStore,
        Func<ApiVersionMismatch, Task>? recordApiVersionMismatch = null,
        Action<string, IReadOnlyDictionary<string, object?>>? recordPairingEvent = null)
    {
        _credentialStore = credentialStore;
        _recordPairingEvent = recordPairingEvent;
        // Pairing reads the key through LoadDeviceKey, while enrollment and device calls read the
        // full record through Load.
        _loadCredentialForPairing = credentialStore.LoadDeviceKey;
        _loadCredential = credentialStore.Load;
        // A null callback is handed to the recorder unchanged.
        _apiVersionMismatches = new ApiVersionMismatchRecorder(recordApiVersionMismatch);
    }

    /// <summary>
    /// Runs the main constructor first, which sets every default, then replaces only the pairing
    /// key loader.
    /// </summary>
    internal KeeperRemoteClient(DeviceCredentialStore credentialStore, Func<DeviceCredentialRecord?> loadCredentialForPairing)
        : this(credentialStore, recordApiVersionMismatch: null)
    {
        _loadCredentialForPairing = loadCredentialForPairing;
    }

    /// <summary>
    /// Reads the device credential and the remote settings through the given delegates instead of
    /// the registry (a host without it, such as a test, hands them in).
    /// </summary>
    internal KeeperRemoteClient(DeviceCredentialStore credentialStore, Func<DeviceCredentialRecord?> loadCredential, Func<KeeperRemoteSettingsSnapshot> loadSettings)
        : this(credentialStore, recordApiVersionMismatch: null)
    {
        // Both delegates replace the defaults the chained constructor set; the pairing key loader
        // stays on the store.
        _loadCredential = loadCredential;
        _loadSettings = loadSettings;
    }

    /// <summary>
    /// Reading settings has side effects: resolving the base URL can clear a stale legacy value,
    /// and resolving the device id can write an id from the stored credential back into config.
    /// </summary>
    public static KeeperRemoteSettingsSnapshot LoadSettings()
    {
        var apiBaseUrl = ResolveConfiguredApiBaseUrl();
        return new KeeperRemoteSettingsSnapshot
        {
            Enabled = CompanionConfiguration.IsRemoteEnabled(),
            ApiBaseUrl = apiBaseUrl,
            ParentEmail = CompanionConfiguration.GetRemoteParentEmail(),
            DeviceName = CompanionConfiguration.GetRemoteDeviceName(),
            DeviceId = ResolveEnrolledDeviceId(),
            PublicKeyPem = CompanionConfiguration.GetRemotePublicKeyPem(),
            ChildWindowsSids = CompanionConfiguration.GetWatchedAccountSids(),
            ChildNicknames = CompanionConfiguration.GetWatchedAccountNicknames(),
            ChildLinks = CompanionConfiguration.GetWatchedAccountChildIds(),
            LastReportAtUtc = CompanionConfiguration.GetRemoteLastReportAtUtc(),
            LastReportStatus = CompanionConfiguration.GetRemoteLastReportStatus(),
            LastReportError = CompanionConfiguration.GetRemoteLastReportError()
        };
    }

    /// <summary>
    /// The backend device id this install is enrolled as. The legacy
    /// companion-config value wins; otherwise the stored device credential's
    /// id is the fallback, and a value found there is backfilled into the
    /// legacy value.
    /// </summary>
    private static string ResolveEnrolledDeviceId()
    {
        var legacy = CompanionConfiguration.GetRemoteDeviceId();
        // The lambda defers opening the credential store, so it is read only when the legacy id is
        // blank.
        var resolved = ResolveEnrolledDeviceId(legacy, () => new DeviceCredentialStore().Load()?.DeviceId);
        // Backfill runs only when the legacy value was blank and the credential gave an id. For
        // example, legacy "" and a record id " dev-1 " resolve to "dev-1", which is written back
        // so later reads take the legacy branch.
        if (!string.IsNullOrWhiteSpace(resolved) && string.IsNullOrWhiteSpace(legacy))
        {
            try
            {
                CompanionConfiguration.SetRemoteDeviceId(resolved);
            }
            catch
            {
                // best-effort backfill only — the resolved value still flows to
                // the caller even when the legacy value could not be written
            }
        }
        return resolved;
    }

    /// <summary>
    /// Pure ordering core of <see cref="ResolveEnrolledDeviceId()"/>:
    /// legacy wins when non-blank; otherwise the record's own enrolled id.
    /// </summary>
    internal static string ResolveEnrolledDeviceId(string? legacyDeviceId, Func<string?> readRecordDeviceId)
    {
        // A whitespace-only legacy value counts as absent; for example, "  " falls through to the
        // record id.
        if (!string.IsNullOrWhiteSpace(legacyDeviceId))
        {
            return legacyDeviceId.Trim();
        }
        var recordDeviceId = readRecordDeviceId();
        if (!string.IsNullOrWhiteSpace(recordDeviceId))
        {
            return recordDeviceId.Trim();
        }
        // An empty string means neither source holds an id.
        return string.Empty;
    }

    private static string ResolveConfiguredApiBaseUrl()
    {
        // The registry value comes first, then appsettings.json; the resolver
        // weighs that against the legacy value and the product default.
        var configuredBaseUrl = FirstNonEmpty(ReadRemoteSyncRegistryBaseUrl(), ReadAppSettingsRemoteSyncBaseUrl());
        // The legacy value is read separately because the resolver needs it to decide whether that
        // value is stale.
        var legacyBaseUrl = CompanionConfiguration.GetRemoteApiBaseUrl();
        var resolution = RemoteApiEndpointResolver.Resolve(
            configuredBaseUrl,
            legacyBaseUrl,
            KeeperRemoteDefaults.ApiBaseUrl);
        // A stale legacy value is cleaned up once.
        if (resolution.LegacyValueIsStale)
        {
            CompanionConfiguration.SetRemoteApiBaseUrl(string.Empty);
        }
        // The resolver's pick, which can be the product default when neither configured nor legacy
        // values are usable.
        return resolution.BaseUrl;
    }

    /// <summary>
    /// Reads the remote sync base URL from the registry-backed
    /// configuration, or returns an empty string when the value is missing
    /// or unreadable.
    /// </summary>
    private static string ReadRemoteSyncRegistryBaseUrl()
    {
        try
        {
            // Any exception while building the facade or reading status maps to an empty string,
            // so an unreadable registry falls through to appsettings.json.
            var status = new RemoteSyncConfigurationFacade(store: null).GetStatus();
            return status.BaseUrl ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Lowest-precedence base-url source: "RemoteSync.BaseUrl" from an
    /// appsettings.json beside the build output, one directory up, or under
    /// KeeperMR/ one directory up. Returns an empty string on any read or
    /// parse failure.
    /// </summary>
    private static string ReadAppSettingsRemoteSyncBaseUrl()
    {
        var baseDirectory = AppContext.BaseDirectory;
        // Tried in order and the first usable value wins; if the file beside the output lacks
        // RemoteSync.BaseUrl, the parent folder's file is tried next.
        var candidates = new[]
        {
            Path.Combine(baseDirectory, "appsettings.json"),
            Path.Combine(baseDirectory, "..", "appsettings.json"),
            Path.Combine(baseDirectory, "..", "KeeperMR", "appsettings.json"),
        };
        foreach (var path in candidates)
        {
            try
            {
                // Missing files are skipped without an exception.
                if (!File.Exists(path))
                {
                    continue;
                }
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                // A file that parses but has no section, a non-string BaseUrl or a blank one also
                // moves on to the next candidate.
                if (document.RootElement.TryGetProperty("RemoteSync", out var section) &&
                    section.TryGetProperty("BaseUrl", out var value) &&
                    value.ValueKind == JsonValueKind.String)
                {
                    var text = value.GetString();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        return text.Trim();
                    }
                }
            }
            catch
            {
                // try next candidate
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Turns reporting off and erases enrollment state: device id, public key, last report fields
    /// and the credential file. Parent email, device name, API URL and the watched-account lists
    /// stay in CompanionConfiguration.
    /// </summary>
    public void DisableRemote()
    {
        CompanionConfiguration.SetRemoteEnabled(false);
        CompanionConfiguration.SetRemoteDeviceId(string.Empty);
        CompanionConfiguration.SetRemotePublicKeyPem(string.Empty);
        CompanionConfiguration.SetRemoteLastReportStatus(string.Empty);
        CompanionConfiguration.SetRemoteLastReportError(string.Empty);
        CompanionConfiguration.SetRemoteLastReportAtUtc(null);
        // The credential file is deleted after every config write, so the config is already
        // cleared if Delete throws.
        _credentialStore.Delete();
    }

    /// <summary>
    /// True only while this instance holds a parent session; no other instance sees it.
    /// </summary>
    public bool HasParentSession => _parentSession is not null;

    public async Task<KeeperRemotePairClaimResult> ClaimPairingAsync(
        string pairingCode,
        string? requestedDeviceName = null,
        string? apiBaseUrl = null,
        CancellationToken cancellationToken = default)
    {
        // Dashes are stripped, so "AB-CD-12" and "ABCD12" send the same code. A null code becomes
        // empty and hits the required-code error.
        var cleanCode = (pairingCode ?? string.Empty).Trim().Replace("-", "");
        if (string.IsNullOrWhiteSpace(cleanCode))
        {
            throw new InvalidOperationException("Pairing code is required.");
        }

        // An explicit URL wins, then the configured one, then the default. Resolving the
        // configured URL can clear a stale legacy value as a side effect.
        var resolvedApiBaseUrl = FirstNonEmpty(apiBaseUrl, ResolveConfiguredApiBaseUrl(), KeeperRemoteDefaults.ApiBaseUrl);
        var baseUri = BuildBaseUri(resolvedApiBaseUrl);
        // The key comes from the instance cache or the stored credential, or a new pair is
        // generated; only the public half goes into the claim.
        var keyMaterial = DeviceKey();
        var machineName = Environment.MachineName;
        var deviceName = FirstNonEmpty(requestedDeviceName, machineName);
        // Sent as the device fingerprint alongside the machine name and the chosen device name.
        var machineFingerprint = MachineFingerprint.Current;

        var requestBody = new KeeperRemotePairClaimRequest
        {
            PairingCode = cleanCode,
            DevicePlatform = "windows",
            DeviceName = deviceName,
            MachineName = machineName,
            DeviceFingerprint = machineFingerprint,
            PublicKeyPem = keyMaterial.PublicKeyPem
        };

        using var httpClient = CreateHttpClient(baseUri);
        using var request = CreateJsonRequest(
            HttpMethod.Post,
            "v1/device-auth/pair/claim",
            JsonSerializer.SerializeToUtf8Bytes(requestBody, KeeperRemoteJsonContext.Default.KeeperRemotePairClaimRequest));

        using var response = await httpClient.SendAsync(request, cancellationToken);
        // On a non-2xx status this throws RemoteApiException with the status code and up to 700
        // characters of the body, so nothing below runs.
        await EnsureSuccessAsync(response, "Claiming pairing code failed.", cancellationToken);

        var parsed = await DeserializeAsync(
            response,
            KeeperRemoteJsonContext.Default.KeeperRemotePairClaimResponse,
            cancellationToken);

        // Set only after a successful parse, so a failed claim keeps any earlier pending key and
        // claim token.
        _pendingPairingKey = (parsed.ClaimToken, keyMaterial);
        return new KeeperRemotePairClaimResult
        {
            Succeeded = true,
            ClaimToken = parsed.ClaimToken,
            Status = parsed.Status,
            Message = "Pairing code claimed. Waiting for parent approval..."
        };
    }

    public async Task<KeeperRemotePairStatusResult> PollPairingStatusAsync(
        string claimToken,
        string? requestedDeviceName = null,
        string? apiBaseUrl = null,
        CancellationToken cancellationToken = default)
    {
        // Checked before any URL resolution, so a blank token never reaches the network.
        if (string.IsNullOrWhiteSpace(claimToken))
        {
            throw new InvalidOperationException("Claim token is required.");
        }

        var resolvedApiBaseUrl = FirstNonEmpty(apiBaseUrl, ResolveConfiguredApiBaseUrl(), KeeperRemoteDefaults.ApiBaseUrl);
        var baseUri = BuildBaseUri(resolvedApiBaseUrl);

        using var httpClient = CreateHttpClient(baseUri);
        // The claim token is escaped so any reserved characters stay inside one path segment.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"v1/device-auth/pair/{Uri.EscapeDataString(claimToken)}/status");

        using var response = await httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, "Polling pairing status failed.", cancellationToken);

        var parsed = await DeserializeAsync(
            response,
            KeeperRemoteJsonContext.Default.KeeperRemotePairStatusResponse,
            cancellationToken);

        // Approval needs the device id and both tokens. An "approved" status missing any of them
        // falls through to the generic result below and saves nothing.
        if (IsApprovedWithTokens(parsed))
        {
            // The key from the claim step is reused; the stored key is only
            // a fallback.
            var (credential, keyMaterial) = BuildPairedCredential(claimToken, parsed, DateTimeOffset.UtcNow);
            return CompletePairing(resolvedApiBaseUrl, requestedDeviceName, parsed, credential, keyMaterial);
        }

        // Only "expired" (in any case) gives Succeeded false. The message switch is
        // case-sensitive: "Expired" gives Succeeded false with the message "Pairing status:
        // Expired", and an unknown status succeeds with that generic message.
        return new KeeperRemotePairStatusResult
        {
            Succeeded = !string.Equals(parsed.Status, "expired", StringComparison.OrdinalIgnoreCase),
            Status = parsed.Status,
            DeviceId = parsed.DeviceId,
            ChildId = parsed.ChildId,
            ChildName = parsed.ChildName,
            Message = parsed.Status switch
            {
                "claimed_pending_approval" => "Waiting for parent approval on the web or mobile app...",
                "expired" => "Pairing code has expired. Please generate a new one.",
                _ => $"Pairing status: {parsed.Status}"
            }
        };
    }

    /// <summary>
    /// Shared by the poll and check paths. The null-forgiving uses in CompletePairing and
    /// BuildPairedCredential depend on this check having passed.
    /// </summary>
    private static bool IsApprovedWithTokens(KeeperRemotePairStatusResponse parsed)
    {
        return string.Equals(parsed.Status, "approved", StringComparison.OrdinalIgnoreCase) &&
               !string.IsNullOrWhiteSpace(parsed.DeviceId) &&
               !string.IsNullOrWhiteSpace(parsed.AccessToken) &&
               !string.IsNullOrWhiteSpace(parsed.RefreshToken);
    }

    /// <summary>
    /// Saves the credential before touching config, so a failing Save leaves the install not
    /// enabled. It then marks the install enrolled and clears the last report error and time.
    /// </summary>
    private KeeperRemotePairStatusResult CompletePairing(
        string baseUrl,
        string? requestedDeviceName,
        KeeperRemotePairStatusResponse parsed,
        DeviceCredentialRecord credential,
        KeyMaterial keyMaterial)
    {
        _credentialStore.Save(credential);

        var deviceName = FirstNonEmpty(requestedDeviceName, Environment.MachineName);

        CompanionConfiguration.SetRemoteEnabled(true);
        CompanionConfiguration.SetRemoteApiBaseUrl(baseUrl);
        CompanionConfiguration.SetRemoteDeviceName(deviceName);
        CompanionConfiguration.SetRemoteDeviceId(parsed.DeviceId);
        CompanionConfiguration.SetRemotePublicKeyPem(keyMaterial.PublicKeyPem);
        CompanionConfiguration.SetRemoteLastReportStatus("enrolled");
        CompanionConfiguration.SetRemoteLastReportError(string.Empty);
        CompanionConfiguration.SetRemoteLastReportAtUtc(null);

        // Adds the child link under the device id as key, in the same map BindChildrenAsync fills
        // by SID. The copy keeps all other entries, and a key differing only in case is
        // overwritten.
        if (!string.IsNullOrWhiteSpace(parsed.ChildId))
        {
            var childIds = new Dictionary<string, string>(CompanionConfiguration.GetWatchedAccountChildIds(), StringComparer.OrdinalIgnoreCase);
            childIds[parsed.DeviceId!] = parsed.ChildId!;
            CompanionConfiguration.SetWatchedAccountChildIds(childIds);
        }

        return new KeeperRemotePairStatusResult
        {
            Succeeded = true,
            Status = "approved",
            DeviceId = parsed.DeviceId,
            ChildId = parsed.ChildId,
            ChildName = parsed.ChildName,
            Message = "Device paired successfully!"
        };
    }

    /// <summary>
    /// Key-based pairing with no claim token: it sends the public key, the current Unix seconds and
    /// a signature of that timestamp made with the device's private key.
    /// </summary>
    public async Task<KeeperRemotePairStatusResult> CheckPairingAsync(
        string? requestedDeviceName = null,
        string? apiBaseUrl = null,
        CancellationToken cancellationToken = default)
    {
        var resolvedApiBaseUrl = FirstNonEmpty(apiBaseUrl, ResolveConfiguredApiBaseUrl(), KeeperRemoteDefaults.ApiBaseUrl);
        var baseUri = BuildBaseUri(resolvedApiBaseUrl);
        var keyMaterial = DeviceKey();
        var signedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var requestBody = new KeeperRemotePairCheckRequest
        {
            PublicKeyPem = keyMaterial.PublicKeyPem,
            SignedAt = signedAt,
            Signature = DeviceProof.SignPairingCheck(Convert.FromBase64String(keyMaterial.PrivateKeyPkcs8Base64), signedAt)
        };

        using var httpClient = CreateHttpClient(baseUri);
        using var request = CreateJsonRequest(
            HttpMethod.Post,
            "v1/device-auth/pair/check",
            JsonSerializer.SerializeToUtf8Bytes(requestBody, KeeperRemoteJsonContext.Default.KeeperRemotePairCheckRequest));

        using var response = await httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, "Checking pairing status failed.", cancellationToken);

        var parsed = await DeserializeAsync(
            response,
            KeeperRemoteJsonContext.Default.KeeperRemotePairStatusResponse,
            cancellationToken);
        // Recorded before the approval check, so a change to "approved" also reaches the event
        // sink.
        RecordPairingStatus(parsed.Status, keyMaterial);

        if (IsApprovedWithTokens(parsed))
        {
            // Uses the key just signed with, not the pending claim key, so the saved private key
            // matches the public key in this request.
            var credential = BuildPairedCredential(keyMaterial, parsed, DateTimeOffset.UtcNow);
            return CompletePairing(resolvedApiBaseUrl, requestedDeviceName, parsed, credential, keyMaterial);
        }

        // Unlike the poll path, every non-approved status, "expired" included, returns Succeeded
        // true with the raw status as its message.
        return new KeeperRemotePairStatusResult
        {
            Succeeded = true,
            Status = parsed.Status,
            DeviceId = parsed.DeviceId,
            Message = parsed.Status
        };
    }

    /// <summary>
    /// Keeps the returned session token only in memory. Config receives just the base URL and
    /// email, and only after login succeeded.
    /// </summary>
    public async Task<KeeperRemoteParentAccountResult> SignInParentAccountAsync(
        KeeperRemoteParentAccountRequest accountRequest,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(accountRequest);

        // NormalizeRequired trims, so an email with surrounding spaces is sent and saved trimmed.
        var apiBaseUrl = NormalizeRequired(accountRequest.ApiBaseUrl, "API base URL is required.");
        var email = NormalizeRequired(accountRequest.Email, "Parent email is required.");
        var password = accountRequest.Password;
        // The password is not trimmed; only null or empty is rejected, so a password of spaces is
        // sent as is.
        if (string.IsNullOrEmpty(password))
        {
            throw new InvalidOperationException("Parent password is required.");
        }

        var baseUri = BuildBaseUri(apiBaseUrl);
        using var httpClient = CreateHttpClient(baseUri);
        var parentSessionToken = await LoginParentAsync(httpClient, email, password, cancellationToken);

        SaveParentAccountSettings(apiBaseUrl, email);
        // Replaces any earlier session without logging that one out.
        _parentSession = new ParentSessionHandle(baseUri, parentSessionToken);
        return new KeeperRemoteParentAccountResult
        {
            Succeeded = true,
            Message = "Parent account signed in. Continue setup to choose child accounts and activate Keeper on this PC."
        };
    }

    public async Task<KeeperRemoteParentAccountResult> CreateParentAccountAsync(
        KeeperRemoteParentAccountRequest accountRequest,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(accountRequest);

        var apiBaseUrl = NormalizeRequired(accountRequest.ApiBaseUrl, "API base URL is required.");
        var email = NormalizeRequired(accountRequest.Email, "Parent email is required.");
        // Unlike sign-in, a display name is also required here.
        var displayName = NormalizeRequired(accountRequest.DisplayName, "Parent name is required.");
        var password = accountRequest.Password;
        if (string.IsNullOrEmpty(password))
        {
            throw new InvalidOperationException("Parent password is required.");
        }

        // The terms check comes after field validation but before any network call.
        if (!accountRequest.AcceptTerms)
        {
            throw new InvalidOperationException("Accept the SolleTor terms and privacy policy to create an account.");
        }

        var baseUri = BuildBaseUri(apiBaseUrl);
        using var httpClient = CreateHttpClient(baseUri);
        // SignupParentAsync always sends the legal assent as accepted; this method rejects the
        // request earlier unless AcceptTerms is true.
        var parentSessionToken = await SignupParentAsync(httpClient, email, displayName, password, cancellationToken);

        SaveParentAccountSettings(apiBaseUrl, email);
        _parentSession = new ParentSessionHandle(baseUri, parentSessionToken);
        return new KeeperRemoteParentAccountResult
        {
            Succeeded = true,
            Message = "Parent account created. Continue setup to choose child accounts and activate Keeper on this PC."
        };
    }

    /// <summary>
    /// Needs a parent session. Rows come from the parent account, with null names and platform ids
    /// mapped to empty strings and no web monitoring level set.
    /// </summary>
    public async Task<IReadOnlyList<KeeperRemoteChildSummary>> ListChildrenAsync(CancellationToken cancellationToken = default)
    {
        var session = RequireParentSession();
        using var httpClient = CreateHttpClient(session.BaseUri);
        using var request = new HttpRequestMessage(HttpMethod.Get, "v1/parent/children");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        using var response = await httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, "Could not load children from the parent account.", cancellationToken);
        var rows = await DeserializeAsync(
            response,
            KeeperRemoteJsonContext.Default.ListKeeperRemoteChildSummaryResponse,
            cancellationToken);
        return rows.Select(row => new KeeperRemoteChildSummary
        {
            Id = row.Id,
            DisplayName = row.DisplayName ?? string.Empty,
            PrimaryPlatformId = row.PrimaryPlatformId ?? string.Empty
        }).ToList();
    }

    /// <summary>
    /// Fills in each roster child's web monitoring level from the parent
    /// account. Any failure other than cancellation leaves that child's
    /// level "" instead of failing the whole roster.
    /// </summary>
    public async Task<IReadOnlyList<KeeperRemoteChildSummary>> ReadWebMonitoringLevelsAsync(
        IReadOnlyList<KeeperRemoteChildSummary> roster,
        CancellationToken cancellationToken = default)
    {
        // Checked once for the whole roster, so a missing session throws before any request.
        var session = RequireParentSession();
        using var httpClient = CreateHttpClient(session.BaseUri);
        var result = new List<KeeperRemoteChildSummary>();
        // One request per child in sequence; the result keeps roster order and length.
        foreach (var child in roster)
        {
            var level = "";
            try
            {
                using var request = new HttpRequestMessage(
                    HttpMethod.Get, $"v1/parent/children/{Uri.EscapeDataString(child.Id)}/policy/web-monitoring");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
                using var response = await httpClient.SendAsync(request, cancellationToken);
                await EnsureSuccessAsync(response, "Could not read the child's web monitoring level.", cancellationToken);
                var body = await DeserializeAsync(
                    response,
                    KeeperRemoteJsonContext.Default.KeeperRemoteWebMonitoringResponse,
                    cancellationToken);
                // A child's lookup fails quietly unless the token is cancelled; the filter below
                // lets the exception out once cancellation is requested, so an aborted loop never
                // returns a partial roster.
                level = KeeperWebMonitoring.Normalize(body.Level);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // An unknown level is not an error; the level stays empty.
            }
            // Builds a new summary instead of changing the input, so the caller's roster is left
            // unchanged.
            result.Add(new KeeperRemoteChildSummary
            {
                Id = child.Id,
                DisplayName = child.DisplayName,
                PrimaryPlatformId = child.PrimaryPlatformId,
                WebMonitoring = level
            });
        }
        return result;
    }

    /// <summary>
    /// Installs a session without signing in, replacing any current one.
    /// </summary>
    internal void UseParentSession(Uri baseUri, string token)
    {
        _parentSession = new ParentSessionHandle(baseUri, token);
    }

    /// <summary>
    /// Device-authenticated, not parent-authenticated: it reads the bound children from this
    /// device's policy and needs a stored credential with a fresh token.
    /// </summary>
    public async Task<IReadOnlyList<KeeperRemoteChildSummary>> ListBoundChildrenAsync(CancellationToken cancellationToken = default)
    {
        var credential = RequireReadableCredential();
        // The base URL comes from settings, so it is whatever LoadSettings resolves, not a session
        // URI.
        var baseUri = BuildBaseUri(_loadSettings().ApiBaseUrl);
        using var httpClient = CreateHttpClient(baseUri);
        using var response = await SendDevicePolicyRequestAsync(httpClient, credential, cancellationToken);
        // A 401 triggers one retry with a re-read credential; RereadCredentialAfterUnauthorized
        // throws when no different fresh token is available.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Disposed early because the retry replaces it; the using declaration disposes it
            // again at scope end, which HttpResponseMessage tolerates.
            response.Dispose();
            credential = RereadCredentialAfterUnauthorized(credential);
            using var retryResponse = await SendDevicePolicyRequestAsync(httpClient, credential, cancellationToken);
            await EnsureSuccessAsync(retryResponse, "Could not load this computer's kids.", cancellationToken);
            var retryBody = await DeserializeAsync(
                retryResponse,
                KeeperRemoteJsonContext.Default.KeeperRemoteDevicePolicyResponse,
                cancellationToken);
            return ToBoundChildSummaries(retryBody);
        }

        await EnsureSuccessAsync(response, "Could not load this computer's kids.", cancellationToken);
        var body = await DeserializeAsync(
            response,
            KeeperRemoteJsonContext.Default.KeeperRemoteDevicePolicyResponse,
            cancellationToken);
        return ToBoundChildSummaries(body);
    }

    /// <summary>
    /// A bound child is "off" when a child policy for its SID normalizes to "off"; every other
    /// bound child is "sites". For example, bindings S-1 and S-2 with one policy S-2 "off" give S-1
    /// "sites" and S-2 "off". Bindings lacking a child id or SID are dropped.
    /// </summary>
    internal static IReadOnlyList<KeeperRemoteChildSummary> ToBoundChildSummaries(KeeperRemoteDevicePolicyResponse response)
    {
        // Null lists are treated as empty, so a response without a policy bundle yields an empty
        // list.
        var offSids = (response.PolicyBundle?.ChildPolicies ?? new List<KeeperRemotePolicyChildPolicy>())
            .Where(policy => KeeperWebMonitoring.Normalize(policy.WebMonitoring) == "off")
            .Select(policy => policy.UserSid)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return (response.PolicyBundle?.ChildBindings ?? new List<KeeperRemotePolicyChildBinding>())
            .Where(binding => !string.IsNullOrWhiteSpace(binding.ChildId) && !string.IsNullOrWhiteSpace(binding.UserSid))
            .Select(binding => new KeeperRemoteChildSummary
            {
                Id = binding.ChildId,
                DisplayName = binding.DisplayName ?? string.Empty,
                PrimaryPlatformId = binding.UserSid,
                WebMonitoring = offSids.Contains(binding.UserSid!) ? "off" : "sites"
            })
            .ToList();
    }

    private static async Task<HttpResponseMessage> SendDevicePolicyRequestAsync(
        HttpClient httpClient,
        DeviceCredentialRecord credential,
        CancellationToken cancellationToken)
    {
        // The request is disposed when this method returns, but the response is returned open and
        // the caller must dispose it.
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"v1/devices/{Uri.EscapeDataString(credential.DeviceId)}/policy?known_revision=0");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.AccessToken);
        return await httpClient.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Creates a child under the parent session. The summary uses the requested name when the
    /// response has none and has no platform id yet.
    /// </summary>
    public async Task<KeeperRemoteChildSummary> CreateChildAsync(string nickname, CancellationToken cancellationToken = default)
    {
        var session = RequireParentSession();
        var displayName = NormalizeRequired(nickname, "A nickname is required.");
        using var httpClient = CreateHttpClient(session.BaseUri);
        var requestBody = new KeeperRemoteCreateChildRequest { DisplayName = displayName };
        using var request = CreateJsonRequest(
            HttpMethod.Post,
            "v1/parent/children",
            JsonSerializer.SerializeToUtf8Bytes(requestBody, KeeperRemoteJsonContext.Default.KeeperRemoteCreateChildRequest));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        using var response = await httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, "Could not create the child.", cancellationToken);
        var body = await DeserializeAsync(
            response,
            KeeperRemoteJsonContext.Default.KeeperRemoteCreateChildResponse,
            cancellationToken);
        return new KeeperRemoteChildSummary
        {
            Id = body.Id,
            DisplayName = body.DisplayName ?? displayName,
            PrimaryPlatformId = string.Empty
        };
    }

    /// <summary>
    /// The field is cleared before the network call, so the session is gone locally even if logout
    /// fails or is cancelled; with no session this returns without a request.
    /// </summary>
    public async Task EndParentSessionAsync(CancellationToken cancellationToken = default)
    {
        var session = _parentSession;
        _parentSession = null;
        if (session is null)
        {
            return;
        }

        using var httpClient = CreateHttpClient(session.BaseUri);
        await LogoutParentAsync(httpClient, session.Token, cancellationToken);
    }

    private ParentSessionHandle RequireParentSession() =>
        _parentSession ?? throw new InvalidOperationException(
            "Sign in to the parent account first (no active parent session).");

    /// <summary>
    /// One-shot path: log in, enroll with the chosen children, then keep the session only when
    /// enrollment succeeded. On any failure the finally block logs the fresh session out.
    /// </summary>
    public async Task<KeeperRemoteEnrollmentResult> LoginAndEnrollAsync(
        KeeperRemoteEnrollmentRequest enrollmentRequest,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(enrollmentRequest);

        var apiBaseUrl = NormalizeRequired(enrollmentRequest.ApiBaseUrl, "API base URL is required.");
        var email = NormalizeRequired(enrollmentRequest.Email, "Parent email is required.");
        var password = enrollmentRequest.Password;
        if (string.IsNullOrEmpty(password))
        {
            throw new InvalidOperationException("Parent password is required.");
        }

        // Trims, drops blanks and collapses case-only duplicates; for example, ["S-1", "s-1", " "]
        // gives ["S-1"].
        var childWindowsSids = NormalizeList(enrollmentRequest.ChildWindowsSids);
        if (childWindowsSids.Count == 0)
        {
            throw new InvalidOperationException("Select at least one child account before connecting Keeper to SolleTor.");
        }

        // Only entries for the selected SIDs survive, keyed by the trimmed SID.
        var childNicknames = BuildSidKeyedMap(childWindowsSids, enrollmentRequest.ChildNicknames);
        var childLinks = BuildSidKeyedMap(childWindowsSids, enrollmentRequest.ChildLinks);

        var baseUri = BuildBaseUri(apiBaseUrl);
        using var httpClient = CreateHttpClient(baseUri);
        var parentSessionToken = await LoginParentAsync(httpClient, email, password, cancellationToken);
        var retainedParentSession = false;
        try
        {
            // No web monitoring levels are sent on this path, so an empty map goes out.
            var enrollment = await EnrollDeviceCoreAsync(
                httpClient,
                parentSessionToken,
                apiBaseUrl,
                email,
                enrollmentRequest.DeviceName,
                childWindowsSids,
                childNicknames,
                childLinks,
                new Dictionary<string, string>(),
                cancellationToken);
            _parentSession = new ParentSessionHandle(baseUri, parentSessionToken);
            retainedParentSession = true;
            return enrollment;
        }
        finally
        {
            // LogoutParentAsync swallows its own failures except cancellation, so an enrollment
            // exception still surfaces after the cleanup.
            if (!retainedParentSession)
            {
                await LogoutParentAsync(httpClient, parentSessionToken, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Activates this device with the in-memory parent session, the chosen
    /// child accounts and their web monitoring levels per child.
    /// </summary>
    public async Task<KeeperRemoteEnrollmentResult> EnrollWithSessionAsync(
        string deviceName,
        IEnumerable<string> childWindowsSids,
        IReadOnlyDictionary<string, string> childNicknames,
        IReadOnlyDictionary<string, string> childLinks,
        IReadOnlyDictionary<string, string> childWebMonitoring,
        CancellationToken cancellationToken = default)
    {
        var session = RequireParentSession();
        // The email saved at sign-in is required because enrollment sends it as the account email.
        var email = NormalizeRequired(CompanionConfiguration.GetRemoteParentEmail(), "The parent email is missing — sign in again.");

        var normalizedSids = NormalizeList(childWindowsSids);
        if (normalizedSids.Count == 0)
        {
            throw new InvalidOperationException("Select at least one child account before connecting Keeper to SolleTor.");
        }

        var nicknames = BuildSidKeyedMap(normalizedSids, childNicknames);
        var links = BuildSidKeyedMap(normalizedSids, childLinks);
        // Levels for unselected SIDs or with blank values are dropped, like the nickname and link
        // maps.
        var webMonitoring = BuildSidKeyedMap(normalizedSids, childWebMonitoring);

        using var httpClient = CreateHttpClient(session.BaseUri);
        // The session URI text carries the trailing slash BuildBaseUri adds, and that text is what
        // EnrollDeviceCoreAsync saves as the API base URL.
        return await EnrollDeviceCoreAsync(
            httpClient,
            session.Token,
            session.BaseUri.ToString(),
            email,
            deviceName,
            normalizedSids,
            nicknames,
            links,
            webMonitoring,
            cancellationToken);
    }

    /// <summary>
    /// Activates this device with the in-memory parent session and no
    /// child accounts.
    /// </summary>
    public async Task<KeeperRemoteEnrollmentResult> EnrollDeviceWithSessionAsync(
        string deviceName,
        CancellationToken cancellationToken = default)
    {
        // Same flow as EnrollWithSessionAsync but with empty child collections, so the
        // watched-account config ends up empty.
        var session = RequireParentSession();
        var email = NormalizeRequired(CompanionConfiguration.GetRemoteParentEmail(), "The parent email is missing — sign in again.");

        using var httpClient = CreateHttpClient(session.BaseUri);
        return await EnrollDeviceCoreAsync(
            httpClient,
            session.Token,
            session.BaseUri.ToString(),
            email,
            deviceName,
            new List<string>(),
            new Dictionary<string, string>(),
            new Dictionary<string, string>(),
            new Dictionary<string, string>(),
            cancellationToken);
    }

    /// <summary>
    /// Adds children to an already enrolled device with its own access token. Config merges the new
    /// SIDs, nicknames and child ids into the existing sets instead of replacing them.
    /// </summary>
    public async Task<KeeperRemoteBindResult> BindChildrenAsync(
        IEnumerable<string> childWindowsSids,
        IReadOnlyDictionary<string, string> childNicknames,
        IReadOnlyDictionary<string, string> childLinks,
        IReadOnlyDictionary<string, string>? childWebMonitoring = null,
        CancellationToken cancellationToken = default)
    {
        var sids = NormalizeList(childWindowsSids);
        if (sids.Count == 0)
        {
            throw new InvalidOperationException("Select at least one child account to connect.");
        }

        var credential = RequireReadableCredential();
        var nicknames = BuildSidKeyedMap(sids, childNicknames);
        var links = BuildSidKeyedMap(sids, childLinks);
        // A null source gives an empty map, so an empty web monitoring map is sent, never null.
        var webMonitoring = BuildSidKeyedMap(sids, childWebMonitoring);
        var baseUri = BuildBaseUri(_loadSettings().ApiBaseUrl);
        using var httpClient = CreateHttpClient(baseUri);
        // Held in a plain variable because the retry reassigns it; the finally block disposes
        // whichever response is current.
        var response = await SendBindChildrenAsync(httpClient, credential, sids, nicknames, links, webMonitoring, cancellationToken);
        try
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                response.Dispose();
                // Throws when no different fresh token exists; the finally block then disposes the
                // already disposed first response again.
                credential = RereadCredentialAfterUnauthorized(credential);
                response = await SendBindChildrenAsync(httpClient, credential, sids, nicknames, links, webMonitoring, cancellationToken);
            }

            await EnsureSuccessAsync(response, "Connecting the kids' profiles failed.", cancellationToken);
            var body = await DeserializeAsync(
                response,
                KeeperRemoteJsonContext.Default.KeeperRemoteBindChildrenResponse,
                cancellationToken);

            var childIdsBySid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Entries lacking a SID or child id are skipped; a later duplicate SID overwrites an
            // earlier one.
            foreach (var identity in body.Bound)
            {
                if (string.IsNullOrWhiteSpace(identity.IdentityValue) || string.IsNullOrWhiteSpace(identity.ChildId))
                {
                    continue;
                }

                childIdsBySid[identity.IdentityValue] = identity.ChildId;
            }

            // Union of the existing and newly bound SIDs, keeping the first spelling; for example,
            // existing ["S-1"] plus ["s-1", "S-2"] gives ["S-1", "S-2"].
            var watchedSids = CompanionConfiguration.GetWatchedAccountSids()
                .Concat(sids)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var watchedNicknames = new Dictionary<string, string>(CompanionConfiguration.GetWatchedAccountNicknames(), StringComparer.OrdinalIgnoreCase);
            // New nicknames overwrite existing ones for the same SID; other SIDs keep theirs.
            foreach (var pair in nicknames)
            {
                watchedNicknames[pair.Key] = pair.Value;
            }

            var watchedChildIds = new Dictionary<string, string>(CompanionConfiguration.GetWatchedAccountChildIds(), StringComparer.OrdinalIgnoreCase);
            foreach (var pair in childIdsBySid)
            {
                watchedChildIds[pair.Key] = pair.Value;
            }

            CompanionConfiguration.SetWatchedAccountSids(watchedSids);
            CompanionConfiguration.SetWatchedAccountNicknames(watchedNicknames);
            // SIDs not in this bind keep their existing link.
            CompanionConfiguration.SetWatchedAccountChildIds(watchedChildIds);
            // Enabled is set last, after all three lists are written.
            CompanionConfiguration.SetRemoteEnabled(true);
            return new KeeperRemoteBindResult
            {
                Succeeded = true,
                ChildIdsBySid = childIdsBySid,
                Message = $"Connected {sids.Count} child account(s)."
            };
        }
        finally
        {
            response.Dispose();
        }
    }

    private static async Task<HttpResponseMessage> SendBindChildrenAsync(
        HttpClient httpClient,
        DeviceCredentialRecord credential,
        List<string> childWindowsSids,
        Dictionary<string, string> childNicknames,
        Dictionary<string, string> childLinks,
        Dictionary<string, string>? childWebMonitoring,
        CancellationToken cancellationToken)
    {
        // A null web monitoring map is passed through and serialized as given.
        var bodyBytes = BuildBindChildrenBody(childWindowsSids, childNicknames, childLinks, childWebMonitoring);
        var path = $"v1/devices/{Uri.EscapeDataString(credential.DeviceId)}/children";
        using var request = CreateJsonRequest(HttpMethod.Post, path, bodyBytes);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.AccessToken);
        return await httpClient.SendAsync(request, cancellationToken);
    }

    internal static byte[] BuildBindChildrenBody(
        List<string> childWindowsSids,
        Dictionary<string, string> childNicknames,
        Dictionary<string, string> childLinks,
        Dictionary<string, string>? childWebMonitoring)
    {
        var requestBody = new KeeperRemoteBindChildrenRequest
        {
            ChildWindowsSids = childWindowsSids,
            ChildNicknames = childNicknames,
            ChildLinks = childLinks,
            ChildWebMonitoring = childWebMonitoring
        };
        return JsonSerializer.SerializeToUtf8Bytes(requestBody, KeeperRemoteJsonContext.Default.KeeperRemoteBindChildrenRequest);
    }

    /// <summary>
    /// Shared by all three enrollment entry points. It enrolls first, then saves the credential and
    /// overwrites the watched-account config with exactly this call's children, so any earlier
    /// binding list is replaced.
    /// </summary>
    private async Task<KeeperRemoteEnrollmentResult> EnrollDeviceCoreAsync(
        HttpClient httpClient,
        string parentSessionToken,
        string apiBaseUrl,
        string email,
        string? requestedDeviceName,
        List<string> childWindowsSids,
        Dictionary<string, string> childNicknames,
        Dictionary<string, string> childLinks,
        Dictionary<string, string> childWebMonitoring,
        CancellationToken cancellationToken)
    {
        var existingCredential = _loadCredential();
        // A stored credential whose private key parses and yields a public key keeps that key, so
        // re-enrolling sends the same public key.
        var keyMaterial = EnsureKeyMaterial(existingCredential);
        var deviceName = FirstNonEmpty(requestedDeviceName, Environment.MachineName);
        var enrollment = await EnrollDeviceAsync(
            httpClient,
            parentSessionToken,
            email,
            deviceName,
            keyMaterial.PublicKeyPem,
            childWindowsSids,
            childNicknames,
            childLinks,
            childWebMonitoring,
            cancellationToken);

        var now = DateTimeOffset.UtcNow;
        // Expiry seconds are clamped to at least 1; for example, 0 or -5 gives now plus one
        // second, and 3600 gives now plus one hour.
        var credential = new DeviceCredentialRecord
        {
            SchemaVersion = 1,
            PrivateKeyPkcs8Base64 = keyMaterial.PrivateKeyPkcs8Base64,
            DeviceId = enrollment.DeviceId!,
            AccessToken = enrollment.AccessToken!,
            AccessTokenExpiresAtUtc = now.AddSeconds(Math.Max(1L, enrollment.AccessTokenExpiresInSeconds)),
            RefreshToken = enrollment.RefreshToken!,
            RefreshTokenExpiresAtUtc = now.AddSeconds(Math.Max(1L, enrollment.RefreshTokenExpiresInSeconds)),
            EnrolledAtUtc = now,
            LastRefreshedAtUtc = now
        };

        // Saved before the config writes, so a failing Save leaves the previous config untouched.
        _credentialStore.Save(credential);

        CompanionConfiguration.SetRemoteEnabled(true);
        CompanionConfiguration.SetRemoteApiBaseUrl(apiBaseUrl);
        CompanionConfiguration.SetRemoteParentEmail(email);
        CompanionConfiguration.SetRemoteDeviceName(deviceName);
        CompanionConfiguration.SetRemoteDeviceId(enrollment.DeviceId);
        CompanionConfiguration.SetRemotePublicKeyPem(keyMaterial.PublicKeyPem);
        // Replaces the watched lists; child links are the caller-supplied map, not ids from the
        // response.
        CompanionConfiguration.SetWatchedAccountSids(childWindowsSids);
        CompanionConfiguration.SetWatchedAccountNicknames(childNicknames);
        CompanionConfiguration.SetWatchedAccountChildIds(childLinks);
        CompanionConfiguration.SetRemoteLastReportStatus("enrolled");
        CompanionConfiguration.SetRemoteLastReportError(string.Empty);
        CompanionConfiguration.SetRemoteLastReportAtUtc(null);

        return new KeeperRemoteEnrollmentResult
        {
            Succeeded = true,
            DeviceId = enrollment.DeviceId,
            Message = "Keeper is connected. The safeguard service can now report system status with this device credential."
        };
    }

    /// <summary>
    /// Does not throw when the device is not enrolled or its credential is missing or stale; each
    /// case is recorded as a status string and returned as Skipped. Other failures are caught and
    /// recorded as "failed", and only cancellation propagates.
    /// </summary>
    public async Task<KeeperRemoteReportResult> ReportSafeguardAsync(
        KeeperSafeguardReport report,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);

        var settings = _loadSettings();
        if (!settings.IsEnrolled)
        {
            CompanionConfiguration.SetRemoteLastReportStatus("not_enrolled");
            CompanionConfiguration.SetRemoteLastReportError("Remote Keeper reporting is not enrolled (no device id / children / API URL).");
            return new KeeperRemoteReportResult { Skipped = true, Message = "Remote Keeper reporting is not enrolled." };
        }

        // Loaded separately from the settings check, so config can say enrolled while the
        // credential file is missing.
        var credential = _loadCredential();
        if (credential is null || string.IsNullOrWhiteSpace(credential.DeviceId) || string.IsNullOrWhiteSpace(credential.AccessToken))
        {
            CompanionConfiguration.SetRemoteLastReportStatus("credential_missing");
            CompanionConfiguration.SetRemoteLastReportError("Remote Keeper credential is missing or unreadable.");
            return new KeeperRemoteReportResult { Skipped = true, Message = "Remote Keeper credential is missing or unreadable." };
        }

        // Stale means under 30 seconds of life left. This client never refreshes the token, so it
        // skips and waits for a later cycle.
        if (!credential.HasFreshAccessToken(AccessTokenFreshnessMargin))
        {
            CompanionConfiguration.SetRemoteLastReportStatus("token_stale");
            CompanionConfiguration.SetRemoteLastReportError("The device access token is stale (is the SolleTor monitor service running?); retrying next cycle.");
            return new KeeperRemoteReportResult { Skipped = true, Message = "The device access token is stale (the monitor service refreshes it); retrying next cycle." };
        }

        try
        {
            // Inside the try, so a bad base URL is recorded as "failed" rather than thrown to the
            // caller.
            var baseUri = BuildBaseUri(settings.ApiBaseUrl);
            using var httpClient = CreateHttpClient(baseUri);
            await SendSafeguardReportWithRereadRetryAsync(httpClient, credential, report, cancellationToken);
            var completedAtUtc = DateTimeOffset.UtcNow;
            CompanionConfiguration.SetRemoteLastReportStatus("reported");
            CompanionConfiguration.SetRemoteLastReportError(string.Empty);
            // Success time is recorded only after the server accepted the report.
            CompanionConfiguration.SetRemoteLastReportAtUtc(completedAtUtc);
            return new KeeperRemoteReportResult { Succeeded = true, Message = "Reported Keeper status." };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            CompanionConfiguration.SetRemoteLastReportStatus("failed");
            CompanionConfiguration.SetRemoteLastReportError(ex.Message);
            // A failure also stamps the report time, so the time field tracks the last attempt
            // that reached this point.
            CompanionConfiguration.SetRemoteLastReportAtUtc(DateTimeOffset.UtcNow);
            return new KeeperRemoteReportResult { Succeeded = false, Message = ex.Message };
        }
    }

    private async Task<string> LoginParentAsync(
        HttpClient httpClient,
        string email,
        string password,
        CancellationToken cancellationToken)
    {
        var login = new KeeperRemoteParentLoginRequest
        {
            Email = email,
            Password = password
        };

        using var request = CreateJsonRequest(
            HttpMethod.Post,
            "v1/parent-auth/login",
            JsonSerializer.SerializeToUtf8Bytes(login, KeeperRemoteJsonContext.Default.KeeperRemoteParentLoginRequest));
        using var response = await httpClient.SendAsync(request, cancellationToken);
        // Throws on a non-2xx status before the body is parsed.
        await EnsureSuccessAsync(response, "Parent login failed.", cancellationToken);

        var parsed = await DeserializeAsync(
            response,
            KeeperRemoteJsonContext.Default.KeeperRemoteParentAuthResponse,
            cancellationToken);
        // A success status without a session token still fails here.
        if (string.IsNullOrWhiteSpace(parsed.SessionToken))
        {
            throw new InvalidOperationException("Parent login did not return a session token.");
        }

        return parsed.SessionToken;
    }

    private async Task<string> SignupParentAsync(
        HttpClient httpClient,
        string email,
        string displayName,
        string password,
        CancellationToken cancellationToken)
    {
        // CreateParentAccountAsync reaches this only when AcceptTerms is true, and every assent
        // flag is sent as true.
        var signup = new KeeperRemoteParentSignupRequest
        {
            Email = email,
            Name = displayName,
            Password = password,
            LegalAssent = new KeeperRemoteLegalAssentRequest
            {
                Accepted = true,
                ClientPlatform = "windows",
                ClientAppVersion = "keeper-app",
                AgeAttested = true,
                GuardianConsentAccepted = true
            }
        };

        using var request = CreateJsonRequest(
            HttpMethod.Post,
            "v1/parent-auth/signup",
            JsonSerializer.SerializeToUtf8Bytes(signup, KeeperRemoteJsonContext.Default.KeeperRemoteParentSignupRequest));
        using var response = await httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, "Parent account creation failed.", cancellationToken);

        var parsed = await DeserializeAsync(
            response,
            KeeperRemoteJsonContext.Default.KeeperRemoteParentAuthResponse,
            cancellationToken);
        if (string.IsNullOrWhiteSpace(parsed.SessionToken))
        {
            throw new InvalidOperationException("Parent account creation did not return a session token.");
        }

        return parsed.SessionToken;
    }

    private async Task<KeeperRemoteEnrollDeviceResponse> EnrollDeviceAsync(
        HttpClient httpClient,
        string parentSessionToken,
        string accountEmail,
        string deviceName,
        string publicKeyPem,
        List<string> childWindowsSids,
        Dictionary<string, string> childNicknames,
        Dictionary<string, string> childLinks,
        Dictionary<string, string>? childWebMonitoring,
        CancellationToken cancellationToken)
    {
        var requestBody = new KeeperRemoteEnrollDeviceRequest
        {
            AccountEmail = accountEmail,
            DeviceName = deviceName,
            MachineName = Environment.MachineName,
            MachineFingerprint = MachineFingerprint.Current,
            PublicKeyPem = publicKeyPem,
            ChildWindowsSids = childWindowsSids,
            ChildNicknames = childNicknames,
            ChildLinks = childLinks,
            ChildWebMonitoring = childWebMonitoring
        };

        using var request = CreateJsonRequest(
            HttpMethod.Post,
            "v1/device-auth/enroll",
            JsonSerializer.SerializeToUtf8Bytes(requestBody, KeeperRemoteJsonContext.Default.KeeperRemoteEnrollDeviceRequest));
        // Enrollment is authorized by the parent session token, not by a device credential.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", parentSessionToken);

        using var response = await httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, "Keeper device enrollment failed.", cancellationToken);

        var parsed = await DeserializeAsync(
            response,
            KeeperRemoteJsonContext.Default.KeeperRemoteEnrollDeviceResponse,
            cancellationToken);
        // All three values must be present because EnrollDeviceCoreAsync stores them with
        // null-forgiving operators.
        if (string.IsNullOrWhiteSpace(parsed.DeviceId) ||
            string.IsNullOrWhiteSpace(parsed.AccessToken) ||
            string.IsNullOrWhiteSpace(parsed.RefreshToken))
        {
            throw new InvalidOperationException("Keeper device enrollment returned an incomplete credential.");
        }

        return parsed;
    }

    private static async Task LogoutParentAsync(
        HttpClient httpClient,
        string parentSessionToken,
        CancellationToken cancellationToken)
    {
        // A blank token skips the request entirely.
        if (string.IsNullOrWhiteSpace(parentSessionToken))
        {
            return;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "v1/parent-auth/logout");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", parentSessionToken);
            // The response status is not checked; any reply counts as done.
            using var response = await httpClient.SendAsync(request, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The short-lived parent token is not persisted by Keeper.
        }
    }

    /// <summary>
    /// A stored device credential with a fresh access token is required
    /// before an authenticated device call; the monitor service refreshes
    /// the token.
    /// </summary>
    private DeviceCredentialRecord RequireReadableCredential()
    {
        // The same loader backs reporting, so a credential readable here is what the report path
        // sees too.
        var credential = _loadCredential();
        if (credential is null ||
            string.IsNullOrWhiteSpace(credential.DeviceId) ||
            string.IsNullOrWhiteSpace(credential.AccessToken))
        {
            throw new InvalidOperationException("This computer is not connected to a SolleTor account yet — sign in first.");
        }
        // The stale check uses the same 30-second margin as reporting.
        if (!credential.HasFreshAccessToken(AccessTokenFreshnessMargin))
        {
            throw new InvalidOperationException("The device access token is stale (is the SolleTor monitor service running?). Try again in a minute.");
        }
        return credential;
    }

    /// <summary>
    /// After an API 401, re-reads the credential once and returns it only
    /// when it carries a different, fresh access token; otherwise throws.
    /// </summary>
    private DeviceCredentialRecord RereadCredentialAfterUnauthorized(DeviceCredentialRecord previous)
    {
        // For example, a reloaded record with the same token as the rejected one throws even while
        // still fresh, because a retry would send the rejected token again.
        var reloaded = _loadCredential();
        if (reloaded is not null &&
            reloaded.HasFreshAccessToken(AccessTokenFreshnessMargin) &&
            !string.Equals(reloaded.AccessToken, previous.AccessToken, StringComparison.Ordinal))
        {
            return reloaded;
        }
        throw new InvalidOperationException("The device credential was rejected and no fresher one is available yet (the SolleTor monitor service refreshes it). Try again in a minute.");
    }

    /// <summary>
    /// SendSafeguardReportAsync plus one retry with a re-read credential
    /// after a 401.
    /// </summary>
    private async Task SendSafeguardReportWithRereadRetryAsync(
        HttpClient httpClient,
        DeviceCredentialRecord credential,
        KeeperSafeguardReport report,
        CancellationToken cancellationToken)
    {
        // A non-401 result is checked once and never retried; only a 401 leads to the re-read.
        using var first = await SendSafeguardReportAsync(httpClient, credential, report, cancellationToken);
        if (first.StatusCode != HttpStatusCode.Unauthorized)
        {
            await EnsureSuccessAsync(first, "Keeper status report failed.", cancellationToken);
            return;
        }
        var reloaded = RereadCredentialAfterUnauthorized(credential);
        using var retry = await SendSafeguardReportAsync(httpClient, reloaded, report, cancellationToken);
        // A second 401 throws here with its own message prefix.
        await EnsureSuccessAsync(retry, "Keeper status report failed after re-reading the device credential.", cancellationToken);
    }

    internal static async Task<HttpResponseMessage> SendSafeguardReportAsync(
        HttpClient httpClient,
        DeviceCredentialRecord credential,
        KeeperSafeguardReport report,
        CancellationToken cancellationToken)
    {
        // The request is disposed when this returns; the caller owns the returned response.
        var bodyBytes = JsonSerializer.SerializeToUtf8Bytes(report, KeeperRemoteJsonContext.Default.KeeperSafeguardReport);
        var path = $"v1/devices/{Uri.EscapeDataString(credential.DeviceId)}/keeper/reports";
        using var request = CreateJsonRequest(HttpMethod.Post, path, bodyBytes);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.AccessToken);
        return await httpClient.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Returns the key used, so CompletePairing can store its public half in config.
    /// </summary>
    internal (DeviceCredentialRecord Credential, KeyMaterial KeyMaterial) BuildPairedCredential(string claimToken, KeeperRemotePairStatusResponse approved, DateTimeOffset now)
    {
        var keyMaterial = KeyForApprovedPairing(claimToken);
        return (BuildPairedCredential(keyMaterial, approved, now), keyMaterial);
    }

    /// <summary>
    /// For example, AccessTokenExpiresInSeconds null gives now plus 900 seconds, 0 gives now plus
    /// one second, and 3600 gives now plus one hour.
    /// </summary>
    internal static DeviceCredentialRecord BuildPairedCredential(KeyMaterial keyMaterial, KeeperRemotePairStatusResponse approved, DateTimeOffset now) => new()
    {
        SchemaVersion = 1,
        PrivateKeyPkcs8Base64 = keyMaterial.PrivateKeyPkcs8Base64,
        // Without expiry values the access token defaults to 15 minutes and
        // the refresh token to 30 days.
        DeviceId = approved.DeviceId!,
        AccessToken = approved.AccessToken!,
        AccessTokenExpiresAtUtc = now.AddSeconds(Math.Max(1L, approved.AccessTokenExpiresInSeconds ?? 900L)),
        RefreshToken = approved.RefreshToken!,
        RefreshTokenExpiresAtUtc = now.AddSeconds(Math.Max(1L, approved.RefreshTokenExpiresInSeconds ?? 2592000L)),
        EnrolledAtUtc = now,
        LastRefreshedAtUtc = now
    };

    /// <summary>
    /// The pending key applies only to an exact, ordinal match of the claim token. A different
    /// token, or a poll on a new instance, falls back to the stored key, or to a newly generated
    /// one when none is usable.
    /// </summary>
    private KeyMaterial KeyForApprovedPairing(string claimToken)
    {
        if (_pendingPairingKey is { } pending && string.Equals(pending.ClaimToken, claimToken, StringComparison.Ordinal))
        {
            return pending.KeyMaterial;
        }
        return EnsureKeyMaterial(_loadCredentialForPairing());
    }

    private void RecordPairingStatus(string status, KeyMaterial key)
    {
        // With no sink, _lastPairingStatus stays unset, so enabling a sink is not possible after
        // construction anyway.
        if (_recordPairingEvent is null || string.Equals(status, _lastPairingStatus, StringComparison.Ordinal))
        {
            return;
        }

        // Updated before the callback runs, so a callback that throws still suppresses the same
        // status next time.
        _lastPairingStatus = status;
        _recordPairingEvent(PairingStatusEvent, new Dictionary<string, object?>
        {
            ["status"] = status,
            ["key_id"] = KeyId(key.PublicKeyPem)
        });
    }

    /// <summary>
    /// Short key fingerprint: the SHA-256 of the trimmed PEM, cut to its first 16 hex digits (8
    /// bytes) and lower-cased.
    /// </summary>
    internal static string KeyId(string publicKeyPem) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(publicKeyPem.Trim()))).Substring(0, 16).ToLowerInvariant();

    private KeyMaterial DeviceKey()
    {
        if (_deviceKey is { } cached)
        {
            return cached;
        }

        // Uses the pairing loader, which by default reads only the device key from the store.
        var existingCredential = _loadCredentialForPairing();
        var key = EnsureKeyMaterial(existingCredential);
        _deviceKey = key;
        if (existingCredential is null)
        {
            // Only a keyless host persists the freshly generated key;
            // best-effort.
            try
            {
                // The saved record holds only the private key; every other field keeps its
                // default. Crypto, security, I/O and access failures are ignored, leaving the key
                // cached for this instance only.
                _credentialStore.Save(new DeviceCredentialRecord { PrivateKeyPkcs8Base64 = key.PrivateKeyPkcs8Base64 });
            }
            catch (Exception ex) when (ex is CryptographicException || ex is System.Security.SecurityException)
            {
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }
        return key;
    }

    private static KeyMaterial EnsureKeyMaterial(DeviceCredentialRecord? existingCredential)
    {
        // The private key must parse as EC and a public key must derive from it; otherwise a new
        // pair replaces the stored one.
        if (existingCredential?.TryGetEcPrivateKeyPkcs8() is not null)
        {
            var existingPublicKey = existingCredential.TryDerivePublicKeyPem();
            if (existingPublicKey is not null)
            {
                return new KeyMaterial(existingCredential.PrivateKeyPkcs8Base64, existingPublicKey);
            }
        }

        var (privateKeyPkcs8, publicKeyPem) = DeviceProof.CreateKeyPair();
        return new KeyMaterial(Convert.ToBase64String(privateKeyPkcs8), publicKeyPem);
    }

    internal HttpClient CreateHttpClient(Uri origin)
    {
        // Handler order: user agent outermost, then API version checking, then transient retry
        // nearest the network. BaseAddress is the API root built from the origin and the client
        // tag, so every request path is relative to it.
        return new HttpClient(new UserAgentHandler(UserAgent, new ApiVersionHandler(_apiVersionMismatches, new TransientRetryHandler())))
        {
            BaseAddress = SolleTorApiBasePath.ApiRoot(origin, ClientTag),
            Timeout = TimeSpan.FromSeconds(RequestTimeoutSeconds)
        };
    }

    private static HttpRequestMessage CreateJsonRequest(HttpMethod method, string relativePath, byte[] bodyBytes)
    {
        var request = new HttpRequestMessage(method, relativePath)
        {
            Content = new ByteArrayContent(bodyBytes)
        };
        // Body bytes are sent as given, labeled application/json with charset utf-8.
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        return request;
    }

    private static async Task<T> DeserializeAsync<T>(
        HttpResponseMessage response,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> jsonTypeInfo,
        CancellationToken cancellationToken)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var parsed = await JsonSerializer.DeserializeAsync(stream, jsonTypeInfo, cancellationToken);
        // A literal JSON null deserializes to null and is reported as an empty response.
        return parsed ?? throw new InvalidOperationException("Remote API returned an empty response.");
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string failurePrefix, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var errorBody = await response.Content.ReadAsStringAsync(cancellationToken);
        // An empty body falls back to the reason phrase, and a long one is cut to 700 characters.
        // For example, a 403 with body {"error":"x"} and prefix "Parent login failed." gives
        // "Parent login failed. HTTP 403: {"error":"x"}".
        var detail = string.IsNullOrWhiteSpace(errorBody) ? response.ReasonPhrase : Trim(errorBody, 700);
        throw new RemoteApiException($"{failurePrefix} HTTP {(int)response.StatusCode}: {detail}", response.StatusCode);
    }

    private static void SaveParentAccountSettings(string apiBaseUrl, string email)
    {
        CompanionConfiguration.SetRemoteApiBaseUrl(apiBaseUrl);
        CompanionConfiguration.SetRemoteParentEmail(email);
        // The device name is filled from the machine name only when none is saved, so a
        // user-chosen name survives later sign-ins.
        if (string.IsNullOrWhiteSpace(CompanionConfiguration.GetRemoteDeviceName()))
        {
            CompanionConfiguration.SetRemoteDeviceName(Environment.MachineName);
        }
    }

    private static Uri BuildBaseUri(string apiBaseUrl)
    {
        // Trailing slashes are trimmed and exactly one is added back, so a base with a path keeps
        // that path when relative URIs resolve against it.
        var text = NormalizeRequired(apiBaseUrl, "API base URL is required.").TrimEnd('/');
        if (!Uri.TryCreate(text + "/", UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException("API base URL must be an absolute URL.");
        }

        // Absolute URIs with any scheme other than http or https, such as ftp or file, are
        // rejected.
        if (uri.Scheme is not ("http" or "https"))
        {
            throw new InvalidOperationException("API base URL must use http or https.");
        }

        return uri;
    }

    /// <summary>
    /// Drops blank keys, blank values and SIDs not in the selection, and trims both sides. A later
    /// source key that trims to the same SID overwrites the earlier one, and lookups ignore case.
    /// </summary>
    private static Dictionary<string, string> BuildSidKeyedMap(
        IEnumerable<string> childWindowsSids,
        IReadOnlyDictionary<string, string>? valueSource)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (valueSource is null || valueSource.Count == 0)
        {
            return result;
        }

        var sourceBySid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in valueSource)
        {
            if (string.IsNullOrWhiteSpace(kvp.Key))
            {
                continue;
            }
            sourceBySid[kvp.Key.Trim()] = kvp.Value;
        }

        foreach (var sid in childWindowsSids)
        {
            if (string.IsNullOrWhiteSpace(sid))
            {
                continue;
            }

            var normalizedSid = sid.Trim();
            if (sourceBySid.TryGetValue(normalizedSid, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                result[normalizedSid] = value.Trim();
            }
        }

        return result;
    }

    private static List<string> NormalizeList(IEnumerable<string> values)
    {
        // Trims, drops blanks and removes case-only duplicates while keeping first-seen order.
        return values
            .Select(value => value?.Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string NormalizeRequired(string value, string message)
    {
        // Trims before checking, so a value of only spaces raises the given message.
        var normalized = value.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            throw new InvalidOperationException(message);
        }

        return normalized;
    }

    private static string FirstNonEmpty(params string?[] values)
    {
        // Returns the first non-blank value trimmed, or empty when every value is null or blank;
        // for example, (null, "  ", " a ") gives "a".
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    private static string Trim(string value, int maxLength)
    {
        var trimmed = value.Trim();
        // A plain cut at the limit with no ellipsis; a 900-character body keeps its first 700.
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength];
    }

    /// <summary>
    /// An access token with less life left than this is treated as stale.
    /// </summary>
    private static readonly TimeSpan AccessTokenFreshnessMargin = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The User-Agent value every request this class sends carries; the host
    /// component comes from the entry assembly.
    /// </summary>
    internal static readonly string UserAgent =
        SolleTorUserAgent.Build(
            "solletor-keeper-windows",
            SolleTorUserAgent.VersionOf(typeof(KeeperRemoteClient).Assembly),
            Assembly.GetEntryAssembly()?.GetName().Name);

    /// <summary>
    /// The client path segment every request this class sends targets,
    /// derived from the entry assembly's host component.
    /// </summary>
    internal static readonly string ClientTag =
        SolleTorApiBasePath.ClientTag(
            HostComponent(Assembly.GetEntryAssembly()?.GetName().Name),
            SolleTorUserAgent.VersionOf(typeof(KeeperRemoteClient).Assembly));

    /// <summary>
    /// Base URI and bearer token of the signed-in parent, held only in memory.
    /// </summary>
    private sealed record ParentSessionHandle(Uri BaseUri, string Token);

    /// <summary>
    /// The private key as base64 PKCS#8 and its public key as PEM, always kept as a matching pair.
    /// </summary>
    internal sealed record KeyMaterial(string PrivateKeyPkcs8Base64, string PublicKeyPem);
}
