/*
 * Connects a Windows device to a remote parental-control API. It handles parent sign-in or signup,
 * listing and creating children, and enrolling the device with the parent's bearer token or with a
 * pairing code that is claimed and then polled until approved. After that it binds more children
 * to the device and reports keeper status once per watched child SID. Plain settings are read from
 * and written to CompanionConfiguration, while the device's private key, device id and tokens live
 * in the DeviceCredentialStore; enrollment and pairing approval write both stores. Parent-token
 * calls depend on a prior sign-in, signup or LoginAndEnrollAsync having filled the in-memory
 * session, and EndParentSessionAsync closes it. Device-token calls retry once after a 401, but
 * only if the stored credential has meanwhile been replaced by a fresh one.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using SolleTor.Keeper.Core.Http;
using SolleTor.Configuration.Abstractions;
using System.Text.Json.Serialization.Metadata;
using SolleTor.Keeper.DeviceIdentity;

namespace SolleTor.Keeper.Windows;

/// <summary>
/// An instance carries two pieces of runtime state, the parent session and the pending pairing key,
/// so sign-in, child, enrollment and pairing calls that belong together must go through the same
/// instance; the static helpers read and write configuration directly.
/// </summary>
public sealed class KeeperRemoteClient
{
    /// <summary>
    /// HttpClient.Timeout covers the whole SendAsync call, so any retries made inside the handler
    /// chain built by CreateHttpClient share these 30 seconds.
    /// </summary>
    private const int RequestTimeoutSeconds = 30;
    /// <summary>
    /// Passed to HasFreshAccessToken wherever a stored device token is checked before use: in
    /// ReportStatusAsync, in RequireReadableCredential and after a 401 in
    /// RereadCredentialAfterUnauthorized.
    /// </summary>
    private static readonly TimeSpan AccessTokenFreshnessMargin = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Built once per process from this assembly's version and the entry assembly's name, which is
    /// passed on as null when there is no managed entry assembly; UserAgentHandler adds it to every
    /// request.
    /// </summary>
    internal static readonly string UserAgent = SolleTorUserAgent.Build(
        "solletor-keeper-windows",
        SolleTorUserAgent.VersionOf(typeof(KeeperRemoteClient).Assembly),
        Assembly.GetEntryAssembly()?.GetName().Name);

    /// <summary>
    /// Source of both the device key pair and the device tokens; Load can return null, and every
    /// caller here checks for that.
    /// </summary>
    private readonly DeviceCredentialStore _credentialStore;
    /// <summary>
    /// Wraps the optional mismatch callback and is handed to ApiVersionHandler in every HttpClient
    /// this instance creates, so each request can report a version mismatch.
    /// </summary>
    private readonly ApiVersionMismatchRecorder _apiVersionMismatches;

    // Runtime-only parent session: exists after parent sign-in / signup and before
    // device enrollment ends it. Never persisted — parent secrets stay memory-only.
    private ParentSessionHandle? _parentSession;

    // Runtime-only key pair whose public key was sent with the last successful pairing claim.
    private KeyMaterial? _pendingPairingKey;

    /// <summary>
    /// Uses a default credential store and no version-mismatch callback.
    /// </summary>
    public KeeperRemoteClient()
        : this(new DeviceCredentialStore())
    {
    }

    public KeeperRemoteClient(
        DeviceCredentialStore credentialStore,
        Func<ApiVersionMismatch, Task>? recordApiVersionMismatch = null)
    {
        // The store is kept as given; DisableRemote, enrollment, pairing and reporting all use
        // this same instance.
        _credentialStore = credentialStore;
        // The recorder is created even when the callback is null, so CreateHttpClient always has
        // one to pass on.
        _apiVersionMismatches = new ApiVersionMismatchRecorder(recordApiVersionMismatch);
    }

    /// <summary>
    /// Reads every value fresh on each call, and reading has side effects: resolving the API URL
    /// may clear a stale legacy value, and resolving the device id may write it back into
    /// configuration. ListBoundChildrenAsync, BindChildrenAsync and ReportStatusAsync take their
    /// API base URL from here rather than from the parent session.
    /// </summary>
    public static KeeperRemoteSettingsSnapshot LoadSettings()
    {
        string configuredApiBaseUrl = ResolveConfiguredApiBaseUrl();

        return new KeeperRemoteSettingsSnapshot
        {
            Enabled = CompanionConfiguration.IsRemoteEnabled(),
            ApiBaseUrl = configuredApiBaseUrl,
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
    /// Being static, this reads the credential record through a newly constructed default
    /// DeviceCredentialStore, not through the store injected into an instance.
    /// </summary>
    private static string ResolveEnrolledDeviceId()
    {
        string? legacyDeviceId = CompanionConfiguration.GetRemoteDeviceId();
        string resolved = ResolveEnrolledDeviceId(
            legacyDeviceId,
            () => new DeviceCredentialStore().Load()?.DeviceId);
        // The write-back happens only when the id came from the credential record; any exception
        // from it is swallowed, so loading settings never fails because of this write.
        if (!string.IsNullOrWhiteSpace(resolved) && string.IsNullOrWhiteSpace(legacyDeviceId))
        {
            // Opportunistically sync the legacy value back to the registry so the next
            // command doesn't have to read the credential record again.
            try { CompanionConfiguration.SetRemoteDeviceId(resolved); } catch { }
        }
        return resolved;
    }

    /// <summary>
    /// Precedence is a non-blank configured id, then a non-blank record id, then an empty string,
    /// each trimmed. The reader delegate runs only when the configured id is blank; for example, "
    /// d1 " returns "d1" without reading the record.
    /// </summary>
    internal static string ResolveEnrolledDeviceId(string? legacyDeviceId, Func<string?> readRecordDeviceId)
    {
        if (!string.IsNullOrWhiteSpace(legacyDeviceId))
        {
            return legacyDeviceId.Trim();
        }

        string? recordDeviceId = readRecordDeviceId();
        if (!string.IsNullOrWhiteSpace(recordDeviceId))
        {
            return recordDeviceId.Trim();
        }

        return string.Empty;
    }

    /// <summary>
    /// The registry remote-sync value wins over the appsettings value, and the first non-blank of
    /// the two is passed as preferred; the legacy configured URL and the built-in default go to
    /// RemoteApiEndpointResolver, which makes the final choice.
    /// </summary>
    private static string ResolveConfiguredApiBaseUrl()
    {
        string? registryBaseUrl = ReadRemoteSyncRegistryBaseUrl();
        string? appSettingsBaseUrl = ReadAppSettingsRemoteSyncBaseUrl();
        string? preferred = FirstNonEmpty(registryBaseUrl, appSettingsBaseUrl);
        string? legacy = CompanionConfiguration.GetRemoteApiBaseUrl();
        RemoteApiEndpointResolution resolution = RemoteApiEndpointResolver.Resolve(preferred, legacy, "https://api.solletor.example");
        // When the resolver marks the legacy value as stale, it is blanked in configuration, so
        // later loads see only the preferred or default URL.
        if (resolution.LegacyValueIsStale)
        {
            CompanionConfiguration.SetRemoteApiBaseUrl(string.Empty);
        }

        return resolution.BaseUrl;
    }

    /// <summary>
    /// Any failure while reading the registry facade becomes an empty string, which FirstNonEmpty
    /// then skips.
    /// </summary>
    private static string ReadRemoteSyncRegistryBaseUrl()
    {
        try
        {
            return new RemoteSyncConfigurationFacade(registry: null).GetStatus().BaseUrl ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Tries three fixed locations relative to the app's base directory in order: beside the
    /// executable, one level up, and a KeeperMR folder one level up. The first file with a
    /// non-blank string at RemoteSync.BaseUrl wins, trimmed.
    /// </summary>
    private static string ReadAppSettingsRemoteSyncBaseUrl()
    {
        string baseDir = AppContext.BaseDirectory;
        string[] candidates =
        {
            Path.Combine(baseDir, "appsettings.json"),
            Path.Combine(baseDir, "..", "appsettings.json"),
            Path.Combine(baseDir, "..", "KeeperMR", "appsettings.json"),
        };

        foreach (string path in candidates)
        {
            // A missing file, unreadable text or malformed JSON only moves the search on to the
            // next candidate, because the catch below swallows the error.
            try
            {
                if (!File.Exists(path))
                {
                    continue;
                }

                using JsonDocument json = JsonDocument.Parse(File.ReadAllText(path));
                // Both property names are matched case-sensitively, and BaseUrl must be a JSON
                // string; a number, null or object there is ignored and the search continues.
                if (json.RootElement.TryGetProperty("RemoteSync", out JsonElement remoteSync)
                    && remoteSync.TryGetProperty("BaseUrl", out JsonElement baseUrl)
                    && baseUrl.ValueKind == JsonValueKind.String)
                {
                    string? value = baseUrl.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }
            }
            catch
            {
            }
        }

        // An empty result lets FirstNonEmpty fall through to the next URL source.
        return string.Empty;
    }

    /// <summary>
    /// Turns reporting off and forgets the device identity in both stores. Watched-account SIDs,
    /// nicknames, child links, parent email, device name and API base URL are left as they are, and
    /// so is any in-memory parent session.
    /// </summary>
    public void DisableRemote()
    {
        CompanionConfiguration.SetRemoteEnabled(false);
        CompanionConfiguration.SetRemoteDeviceId(string.Empty);
        CompanionConfiguration.SetRemotePublicKeyPem(string.Empty);
        CompanionConfiguration.SetRemoteLastReportStatus(string.Empty);
        CompanionConfiguration.SetRemoteLastReportError(string.Empty);
        CompanionConfiguration.SetRemoteLastReportAtUtc(null);
        // The credential record is deleted last; once it and the configured id are both gone,
        // ResolveEnrolledDeviceId returns an empty string.
        _credentialStore.Delete();
    }

    /// <summary>
    /// True when a parent session (SolleTor login flow) is currently held in memory.
    /// Surfaced to the wizard so the Child Accounts step can drive
    /// GET /v1/parent/children → POST /v1/parent/children → POST /v1/device-auth/enroll
    /// without re-prompting for the password.
    /// </summary>
    public bool HasParentSession => _parentSession is not null;

    /// <summary>
    /// First half of pairing: sends the code with this device's public key and returns the claim
    /// token that PollPairingStatusAsync polls. A failed claim throws rather than returning
    /// Succeeded = false.
    /// </summary>
    public async Task<KeeperRemotePairClaimResult> ClaimPairingAsync(
        string pairingCode,
        string? requestedDeviceName = null,
        string? apiBaseUrl = null,
        CancellationToken cancellationToken = default)
    {
        // Null becomes empty, the ends are trimmed and every dash is removed, so " AB-12-CD "
        // becomes "AB12CD"; spaces inside the code are left in place.
        var cleanCode = (pairingCode ?? string.Empty).Trim().Replace("-", string.Empty);
        // A code made only of dashes is also rejected here, because nothing remains after they are
        // removed.
        if (string.IsNullOrWhiteSpace(cleanCode))
        {
            throw new InvalidOperationException("Pairing code is required.");
        }

        // Precedence is the caller's URL, then the configured URL, then the built-in default;
        // BuildBaseUri rejects any result that is not absolute http or https.
        var baseUrl = FirstNonEmpty(apiBaseUrl, ResolveConfiguredApiBaseUrl(), "https://api.solletor.example");
        var baseUri = BuildBaseUri(baseUrl);

        // The key pair is created or reused before the claim is sent. The server receives this
        // public key, and approval later stores the same private key, because the pair is held
        // in memory after a successful claim.
        var keyMaterial = EnsureKeyMaterial(_credentialStore.Load());
        // A blank requested name falls back to the machine name, which is also sent separately as
        // MachineName.
        var deviceName = FirstNonEmpty(requestedDeviceName, Environment.MachineName);
        var machineFingerprint = MachineFingerprint.Current;

        var request = new KeeperRemotePairClaimRequest
        {
            PairingCode = cleanCode,
            DevicePlatform = "windows",
            DeviceName = deviceName,
            MachineName = Environment.MachineName,
            DeviceFingerprint = machineFingerprint,
            PublicKeyPem = keyMaterial.PublicKeyPem
        };

        // Each call builds and disposes its own client and handler chain.
        using var httpClient = CreateHttpClient(baseUri);
        using var httpRequest = CreateJsonRequest(
            HttpMethod.Post,
            "v1/device-auth/pair/claim",
            JsonSerializer.SerializeToUtf8Bytes(request, KeeperRemoteJsonContext.Default.KeeperRemotePairClaimRequest));

        using var response = await httpClient.SendAsync(httpRequest, cancellationToken);
        // A non-success status throws before the key pair is recorded below, so a failed claim
        // leaves any earlier pending key in place.
        await EnsureSuccessAsync(response, "Claiming pairing code failed.", cancellationToken);
        var payload = await DeserializeAsync(
            response,
            KeeperRemoteJsonContext.Default.KeeperRemotePairClaimResponse,
            cancellationToken);
        // Recorded only after a successful claim; a later claim replaces it, and approval in
        // PollPairingStatusAsync saves this private key and then clears the field.
        _pendingPairingKey = keyMaterial;

        // Succeeded is always true on this path, because every failure has already thrown.
        return new KeeperRemotePairClaimResult
        {
            Succeeded = true,
            ClaimToken = payload.ClaimToken,
            Status = payload.Status,
            Message = "Pairing code claimed. Waiting for parent approval..."
        };
    }

    /// <summary>
    /// Polls <c>GET /v1/device-auth/pair/{claim_token}/status</c>.
    /// <para>
    /// When the parent approves pairing, the web responds with the same device credentials
    /// yielded by <c>/v1/device-auth/enroll</c> (access/refresh tokens, device id,
    /// and optionally the initial child link). The Keeper persists them into the same local
    /// credential store.
    /// </para>
    /// </summary>
    public async Task<KeeperRemotePairStatusResult> PollPairingStatusAsync(
        string claimToken,
        string? requestedDeviceName = null,
        string? apiBaseUrl = null,
        CancellationToken cancellationToken = default)
    {
        // Only blank tokens are rejected here; the token is escaped in the path below, so slashes
        // or spaces in it cannot change the route.
        if (string.IsNullOrWhiteSpace(claimToken))
        {
            throw new InvalidOperationException("Claim token is required.");
        }

        // Same precedence as the claim. On approval this exact base URL is what gets saved into
        // configuration.
        var baseUrl = FirstNonEmpty(apiBaseUrl, ResolveConfiguredApiBaseUrl(), "https://api.solletor.example");
        var baseUri = BuildBaseUri(baseUrl);

        using var httpClient = CreateHttpClient(baseUri);
        using var httpRequest = new HttpRequestMessage(HttpMethod.Get, $"v1/device-auth/pair/{Uri.EscapeDataString(claimToken)}/status");

        using var response = await httpClient.SendAsync(httpRequest, cancellationToken);
        await EnsureSuccessAsync(response, "Polling pairing status failed.", cancellationToken);
        var payload = await DeserializeAsync(
            response,
            KeeperRemoteJsonContext.Default.KeeperRemotePairStatusResponse,
            cancellationToken);

        // Approval counts only when the status is "approved" in any casing and the device id,
        // access token and refresh token are all present; an "approved" status missing any of them
        // falls to the general result at the end.
        if (string.Equals(payload.Status, "approved", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(payload.DeviceId) &&
            !string.IsNullOrWhiteSpace(payload.AccessToken) &&
            !string.IsNullOrWhiteSpace(payload.RefreshToken))
        {
            // The claim's key pair is reused when it is held in memory, so the stored private key
            // matches the public key that was sent. EnsureKeyMaterial runs only as a fallback.
            var keyMaterial = _pendingPairingKey ?? EnsureKeyMaterial(_credentialStore.Load());
            // The device name is resolved again here, so the name saved on approval is whatever
            // this call passes, not what the claim sent.
            var deviceName = FirstNonEmpty(requestedDeviceName, Environment.MachineName);

            // One timestamp is used for both expiries and for the enrollment and refresh times. A
            // missing access lifetime defaults to 900 seconds and a missing refresh lifetime to
            // 2592000 seconds, and zero or negative values are raised to 1 second; for example,
            // 3600 gives now plus one hour.
            var now = DateTimeOffset.UtcNow;
            var credential = new DeviceCredentialRecord
            {
                SchemaVersion = 1,
                PrivateKeyPkcs8Base64 = keyMaterial.PrivateKeyPkcs8Base64,
                DeviceId = payload.DeviceId,
                AccessToken = payload.AccessToken,
                AccessTokenExpiresAtUtc = now.AddSeconds(Math.Max(1L, payload.AccessTokenExpiresInSeconds ?? 900L)),
                RefreshToken = payload.RefreshToken,
                RefreshTokenExpiresAtUtc = now.AddSeconds(Math.Max(1L, payload.RefreshTokenExpiresInSeconds ?? 2592000L)),
                EnrolledAtUtc = now,
                LastRefreshedAtUtc = now
            };
            // The credential is saved before configuration changes, so the device record exists by
            // the time configuration says the device is enabled.
            _credentialStore.Save(credential);
            // Clearing the pending key means a later approved poll falls back to
            // EnsureKeyMaterial, which reuses the private key just saved.
            _pendingPairingKey = null;

            // Configuration now mirrors the paired state: status "enrolled", no error and no
            // last-report time, so the next report starts clean.
            CompanionConfiguration.SetRemoteEnabled(true);
            CompanionConfiguration.SetRemoteApiBaseUrl(baseUrl);
            CompanionConfiguration.SetRemoteDeviceName(deviceName);
            CompanionConfiguration.SetRemoteDeviceId(payload.DeviceId);
            CompanionConfiguration.SetRemotePublicKeyPem(keyMaterial.PublicKeyPem);
            CompanionConfiguration.SetRemoteLastReportStatus("enrolled");
            CompanionConfiguration.SetRemoteLastReportError(string.Empty);
            CompanionConfiguration.SetRemoteLastReportAtUtc(null);
            // Copies the existing child-link map into a case-insensitive dictionary, adds or
            // overwrites one entry and writes the whole map back.
            if (!string.IsNullOrWhiteSpace(payload.ChildId))
            {
                var childIds = new Dictionary<string, string>(CompanionConfiguration.GetWatchedAccountChildIds(), StringComparer.OrdinalIgnoreCase);
                childIds[payload.DeviceId] = payload.ChildId;
                CompanionConfiguration.SetWatchedAccountChildIds(childIds);
            }

            return new KeeperRemotePairStatusResult
            {
                Succeeded = true,
                Status = "approved",
                DeviceId = payload.DeviceId,
                ChildId = payload.ChildId,
                ChildName = payload.ChildName,
                Message = "Device paired successfully!"
            };
        }

        // Any status other than a complete approval ends up here. Succeeded is false only for
        // "expired" in any casing, so "claimed_pending_approval" and unknown statuses stay
        // successful and the caller can keep polling.
        return new KeeperRemotePairStatusResult
        {
            Succeeded = !string.Equals(payload.Status, "expired", StringComparison.OrdinalIgnoreCase),
            Status = payload.Status,
            DeviceId = payload.DeviceId,
            ChildId = payload.ChildId,
            ChildName = payload.ChildName,
            Message = payload.Status switch
            {
                "claimed_pending_approval" => "Waiting for parent approval on the web or mobile app...",
                "expired" => "Pairing code has expired. Please generate a new one.",
                _ => $"Pairing status: {payload.Status}"
            }
        };
    }

    /// <summary>
    /// Logs into the SolleTor parent account and keeps that session in memory for the rest
    /// of the current wizard run. Device enrollment (which needs a parent bearer token)
    /// reuses this session instead of prompting for the password a second time.
    /// </summary>
    public async Task<KeeperRemoteParentAccountResult> SignInParentAccountAsync(
        KeeperRemoteParentAccountRequest accountRequest,
        CancellationToken cancellationToken = default)
    {
        // Signs in and stores the parent session. A null request throws ArgumentNullException, and
        // blank fields throw InvalidOperationException before any network call.
        ArgumentNullException.ThrowIfNull(accountRequest);
        var apiBaseUrl = NormalizeRequired(accountRequest.ApiBaseUrl, "API base URL is required.");
        var email = NormalizeRequired(accountRequest.Email, "Parent email is required.");
        // The password is not trimmed and is rejected only when null or empty, so it is sent
        // exactly as typed.
        var password = accountRequest.Password;
        if (string.IsNullOrEmpty(password))
        {
            throw new InvalidOperationException("Parent password is required.");
        }

        // The URL is validated before the client is built, so an invalid URL never produces a
        // request.
        var baseUri = BuildBaseUri(apiBaseUrl);
        using var httpClient = CreateHttpClient(baseUri);

        // Login throws on failure; the settings and session below are written only after it
        // succeeds.
        var parentSessionToken = await LoginParentAsync(httpClient, email, password, cancellationToken);
        SaveParentAccountSettings(apiBaseUrl, email);
        // Replaces any earlier session without logging it out first.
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
        // Validation follows the same order as sign-in, plus a required display name and the terms
        // flag, all checked before any network call.
        ArgumentNullException.ThrowIfNull(accountRequest);
        var apiBaseUrl = NormalizeRequired(accountRequest.ApiBaseUrl, "API base URL is required.");
        var email = NormalizeRequired(accountRequest.Email, "Parent email is required.");
        var displayName = NormalizeRequired(accountRequest.DisplayName, "Parent name is required.");
        var password = accountRequest.Password;
        if (string.IsNullOrEmpty(password))
        {
            throw new InvalidOperationException("Parent password is required.");
        }

        // Without accepted terms nothing is sent; SignupParentAsync then sends fixed consent flags
        // on the parent's behalf.
        if (!accountRequest.AcceptTerms)
        {
            throw new InvalidOperationException("Accept the SolleTor terms and privacy policy to create an account.");
        }

        var baseUri = BuildBaseUri(apiBaseUrl);
        using var httpClient = CreateHttpClient(baseUri);

        // On success the new account's session token is kept exactly as after sign-in, so child
        // listing and enrollment can follow at once.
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
    /// Lists children under the currently signed-in parent account via
    /// <c>GET /v1/parent/children</c> with the held parent bearer token. Only valid right
    /// after the SolleTor login flow, because we don't keep the password.
    /// </summary>
    public async Task<IReadOnlyList<KeeperRemoteChildSummary>> ListChildrenAsync(
        CancellationToken cancellationToken = default)
    {
        // Throws InvalidOperationException when no parent session is held; the request goes to the
        // base URL the session was opened against.
        var session = RequireParentSession();
        using var httpClient = CreateHttpClient(session.BaseUri);
        using var httpRequest = new HttpRequestMessage(HttpMethod.Get, "v1/parent/children");
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);

        using var response = await httpClient.SendAsync(httpRequest, cancellationToken);
        await EnsureSuccessAsync(response, "Could not load children from the parent account.", cancellationToken);
        var payload = await DeserializeAsync(
            response,
            KeeperRemoteJsonContext.Default.ListKeeperRemoteChildSummaryResponse,
            cancellationToken);

        // Rows keep the server's order, and a null display name or platform id becomes an empty
        // string.
        return payload
            .Select(row => new KeeperRemoteChildSummary
            {
                Id = row.Id,
                DisplayName = row.DisplayName ?? string.Empty,
                PrimaryPlatformId = row.PrimaryPlatformId ?? string.Empty
            })
            .ToList();
    }

    /// <summary>
    /// Re-syncs this computer with the parent dashboard (the credential already identifies
    /// account + device; no parent session is needed). Sends
    /// <c>GET /v1/devices/{device_id}/policy</c> with the device bearer token and maps the
    /// returned <c>child_bindings</c> into <see cref="KeeperRemoteChildSummary"/> rows. If the
    /// access token is rejected the credential is re-read once and the request retried —
    /// mirroring <see cref="ReportStatusAsync"/>.
    /// </summary>
    public async Task<IReadOnlyList<KeeperRemoteChildSummary>> ListBoundChildrenAsync(
        CancellationToken cancellationToken = default)
    {
        // Fails before any request when the device is not enrolled or its token is stale; the base
        // URL comes from settings, because no parent session is involved.
        var credential = RequireReadableCredential();
        var apiBaseUri = BuildBaseUri(LoadSettings().ApiBaseUrl);

        using var httpClient = CreateHttpClient(apiBaseUri);
        // Not declared with using, because the response may be replaced by the retry below; the
        // finally block disposes whichever response is current.
        var response = await SendDevicePolicyRequestAsync(httpClient, credential, cancellationToken);
        try
        {
            // Only one retry is made. A second 401 reaches EnsureSuccessAsync and throws
            // RemoteApiException with that status.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Disposed before it is replaced; if the reread throws, the finally disposes it
                // again, which HttpResponseMessage tolerates.
                response.Dispose();
                credential = RereadCredentialAfterUnauthorized(credential);
                response = await SendDevicePolicyRequestAsync(httpClient, credential, cancellationToken);
            }

            await EnsureSuccessAsync(response, "Could not load this computer's kids.", cancellationToken);
            var payload = await DeserializeAsync(
                response,
                KeeperRemoteJsonContext.Default.KeeperRemoteDevicePolicyResponse,
                cancellationToken);

            // Mapping is delegated to the static helper so it can be exercised without any HTTP
            // call.
            return ToBoundChildSummaries(payload);
        }
        finally
        {
            response.Dispose();
        }
    }

    /// <summary>
    /// A missing policy bundle or binding list yields an empty list. Bindings lacking a child id or
    /// a SID are dropped; for example, three bindings where one has a blank UserSid give two
    /// summaries.
    /// </summary>
    internal static IReadOnlyList<KeeperRemoteChildSummary> ToBoundChildSummaries(
        KeeperRemoteDevicePolicyResponse response)
    {
        return (response.PolicyBundle?.ChildBindings ?? new List<KeeperRemotePolicyChildBinding>())
            .Where(binding => !string.IsNullOrWhiteSpace(binding.ChildId) && !string.IsNullOrWhiteSpace(binding.UserSid))
            .Select(binding => new KeeperRemoteChildSummary
            {
                Id = binding.ChildId,
                DisplayName = binding.DisplayName ?? string.Empty,
                // PrimaryPlatformId carries the binding's Windows SID.
                PrimaryPlatformId = binding.UserSid
            })
            .ToList();
    }

    /// <summary>
    /// The caller owns the returned response and must dispose it; the request message is disposed
    /// as soon as SendAsync returns.
    /// </summary>
    private static async Task<HttpResponseMessage> SendDevicePolicyRequestAsync(
        HttpClient httpClient,
        DeviceCredentialRecord credential,
        CancellationToken cancellationToken)
    {
        // The device id is escaped into the path, and known_revision=0 is always sent.
        using var httpRequest = new HttpRequestMessage(
            HttpMethod.Get,
            $"v1/devices/{Uri.EscapeDataString(credential.DeviceId)}/policy?known_revision=0");
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.AccessToken);
        return await httpClient.SendAsync(httpRequest, cancellationToken);
    }

    /// <summary>
    /// Creates a new child profile under the currently signed-in parent account via
    /// <c>POST /v1/parent/children</c>. Returns the freshly-created child so the caller
    /// can include it in the subsequent enrollment request's <c>child_links</c>.
    /// </summary>
    public async Task<KeeperRemoteChildSummary> CreateChildAsync(
        string nickname,
        CancellationToken cancellationToken = default)
    {
        // The session is checked before the nickname, so a missing session is reported even for a
        // blank nickname.
        var session = RequireParentSession();
        var displayName = NormalizeRequired(nickname, "A nickname is required.");

        using var httpClient = CreateHttpClient(session.BaseUri);
        var createRequest = new KeeperRemoteCreateChildRequest
        {
            DisplayName = displayName
        };
        using var httpRequest = CreateJsonRequest(
            HttpMethod.Post,
            "v1/parent/children",
            JsonSerializer.SerializeToUtf8Bytes(createRequest, KeeperRemoteJsonContext.Default.KeeperRemoteCreateChildRequest));
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);

        using var response = await httpClient.SendAsync(httpRequest, cancellationToken);
        await EnsureSuccessAsync(response, "Could not create the child.", cancellationToken);
        var payload = await DeserializeAsync(
            response,
            KeeperRemoteJsonContext.Default.KeeperRemoteCreateChildResponse,
            cancellationToken);

        // The server's display name is preferred, with the trimmed nickname as fallback;
        // PrimaryPlatformId is empty because no Windows SID has been bound to this child yet.
        return new KeeperRemoteChildSummary
        {
            Id = payload.Id,
            DisplayName = payload.DisplayName ?? displayName,
            PrimaryPlatformId = string.Empty
        };
    }

    /// <summary>
    /// Attempts to gracefully close the parent session we opened. Swallows network errors
    /// so it's safe to call on a teardown path (finally blocks, window close, etc.).
    /// </summary>
    public async Task EndParentSessionAsync(CancellationToken cancellationToken = default)
    {
        // The field is cleared before the network call, so the session is gone even if logout is
        // cancelled; a second call returns at once.
        var session = _parentSession;
        _parentSession = null;
        if (session is null)
        {
            return;
        }

        using var httpClient = CreateHttpClient(session.BaseUri);
        // Non-cancellation failures are swallowed inside LogoutParentAsync; cancellation still
        // propagates to the caller.
        await LogoutParentAsync(httpClient, session.Token, cancellationToken);
    }

    private ParentSessionHandle RequireParentSession()
    {
        return _parentSession
               ?? throw new InvalidOperationException(
                   "Sign in to the parent account first (no active parent session).");
    }

    /// <summary>
    /// Logs in, enrolls and keeps the parent session in one call. All inputs are validated before
    /// the login request, and at least one non-blank SID is required.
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

        // SIDs are trimmed, blanks dropped and case-insensitive duplicates removed, keeping the
        // first spelling.
        var childWindowsSids = NormalizeList(enrollmentRequest.ChildWindowsSids);
        if (childWindowsSids.Count == 0)
        {
            throw new InvalidOperationException("Select at least one child account before connecting Keeper to SolleTor.");
        }

        // Each map keeps only entries whose trimmed key matches a selected SID and whose value is
        // non-blank; other entries are dropped silently.
        var childNicknames = BuildSidKeyedMap(childWindowsSids, enrollmentRequest.ChildNicknames);
        var childLinks = BuildSidKeyedMap(childWindowsSids, enrollmentRequest.ChildLinks);

        var baseUri = BuildBaseUri(apiBaseUrl);
        using var httpClient = CreateHttpClient(baseUri);

        var parentSessionToken = await LoginParentAsync(httpClient, email, password, cancellationToken);
        // Decides in the finally block whether the token is kept as the session or logged out.
        bool retainedParentSession = false;
        try
        {
            var result = await EnrollDeviceCoreAsync(
                httpClient, parentSessionToken, apiBaseUrl, email, enrollmentRequest.DeviceName,
                childWindowsSids, childNicknames, childLinks, cancellationToken);

            // The session is stored only after enrollment succeeds.
            _parentSession = new ParentSessionHandle(baseUri, parentSessionToken);
            retainedParentSession = true;
            return result;
        }
        finally
        {
            // When enrollment throws, the fresh token is logged out before the exception leaves,
            // so no parent session is held in memory.
            if (!retainedParentSession)
            {
                await LogoutParentAsync(httpClient, parentSessionToken, cancellationToken);
            }
        }
    }

    public async Task<KeeperRemoteEnrollmentResult> EnrollWithSessionAsync(
        string? deviceName,
        IEnumerable<string> childWindowsSids,
        IReadOnlyDictionary<string, string> childNicknames,
        IReadOnlyDictionary<string, string> childLinks,
        CancellationToken cancellationToken = default)
    {
        // Enrolls with the held session instead of a password; the email comes from configuration,
        // as saved by sign-in or signup.
        var session = RequireParentSession();
        var email = NormalizeRequired(CompanionConfiguration.GetRemoteParentEmail(), "The parent email is missing — sign in again.");

        List<string> sids = NormalizeList(childWindowsSids);
        if (sids.Count == 0)
        {
            throw new InvalidOperationException("Select at least one child account before connecting Keeper to SolleTor.");
        }

        var nicknames = BuildSidKeyedMap(sids, childNicknames);
        var links = BuildSidKeyedMap(sids, childLinks);

        using var httpClient = CreateHttpClient(session.BaseUri);
        // The saved API URL is the session's Uri string, which ends in a slash because
        // BuildBaseUri appends one.
        return await EnrollDeviceCoreAsync(
            httpClient,
            session.Token,
            session.BaseUri.ToString(),
            email,
            deviceName,
            sids,
            nicknames,
            links,
            cancellationToken);
    }

    /// <summary>
    /// Enrolls with no children. EnrollDeviceCoreAsync writes these empty collections to
    /// configuration, so any watched SIDs, nicknames and links stored earlier are cleared.
    /// </summary>
    public async Task<KeeperRemoteEnrollmentResult> EnrollDeviceWithSessionAsync(
        string? deviceName,
        CancellationToken cancellationToken = default)
    {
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
            cancellationToken);
    }

    /// <summary>
    /// Connects additional kids to an already-enrolled device via
    /// <c>POST /v1/devices/{device_id}/children</c>, authenticated with the device access
    /// token. Returns the per-Windows-SID child-link ids the API assigned.
    /// </summary>
    public async Task<KeeperRemoteBindResult> BindChildrenAsync(
        IEnumerable<string> childWindowsSids,
        IReadOnlyDictionary<string, string> childNicknames,
        IReadOnlyDictionary<string, string> childLinks,
        CancellationToken cancellationToken = default)
    {
        // SIDs are checked before the credential, so an empty selection fails without reading the
        // store.
        List<string> sids = NormalizeList(childWindowsSids);
        if (sids.Count == 0)
        {
            throw new InvalidOperationException("Select at least one child account to connect.");
        }

        var credential = RequireReadableCredential();
        var nicknames = BuildSidKeyedMap(sids, childNicknames);
        var links = BuildSidKeyedMap(sids, childLinks);
        // The base URL comes from current settings, as in ListBoundChildrenAsync.
        var apiBaseUri = BuildBaseUri(LoadSettings().ApiBaseUrl);

        using var httpClient = CreateHttpClient(apiBaseUri);
        // Same ownership and single-retry-on-401 pattern as ListBoundChildrenAsync.
        var response = await SendBindChildrenAsync(httpClient, credential, sids, nicknames, links, cancellationToken);
        try
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                response.Dispose();
                credential = RereadCredentialAfterUnauthorized(credential);
                response = await SendBindChildrenAsync(httpClient, credential, sids, nicknames, links, cancellationToken);
            }

            await EnsureSuccessAsync(response, "Connecting the kids' profiles failed.", cancellationToken);
            var payload = await DeserializeAsync(
                response,
                KeeperRemoteJsonContext.Default.KeeperRemoteBindChildrenResponse,
                cancellationToken);

            // Built only from what the server reports as bound; entries with a blank SID or child
            // id are skipped, and a repeated SID keeps the last child id.
            var childIdsBySid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var binding in payload.Bound)
            {
                if (!string.IsNullOrWhiteSpace(binding.IdentityValue) && !string.IsNullOrWhiteSpace(binding.ChildId))
                {
                    childIdsBySid[binding.IdentityValue] = binding.ChildId;
                }
            }

            // Mirror the watched-SID state locally so the next status report carries the
            // updated set — additive, merged with what's configured.
            var mergedSids = CompanionConfiguration.GetWatchedAccountSids()
                .Concat(sids)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Nicknames from this request override stored ones with the same SID; stored entries
            // for other SIDs are kept.
            var mergedNicknames = new Dictionary<string, string>(
                CompanionConfiguration.GetWatchedAccountNicknames(), StringComparer.OrdinalIgnoreCase);
            foreach (var pair in nicknames)
            {
                mergedNicknames[pair.Key] = pair.Value;
            }

            // Child links come from the server's response, not from the childLinks argument, so
            // only confirmed bindings are written.
            var mergedLinks = new Dictionary<string, string>(
                CompanionConfiguration.GetWatchedAccountChildIds(), StringComparer.OrdinalIgnoreCase);
            foreach (var pair in childIdsBySid)
            {
                mergedLinks[pair.Key] = pair.Value;
            }

            // Unlike enrollment, which replaces these lists, this call only adds to or updates
            // them.
            CompanionConfiguration.SetWatchedAccountSids(mergedSids);
            CompanionConfiguration.SetWatchedAccountNicknames(mergedNicknames);
            CompanionConfiguration.SetWatchedAccountChildIds(mergedLinks);
            CompanionConfiguration.SetRemoteEnabled(true);

            // The count in the message is the number of requested SIDs, while ChildIdsBySid holds
            // only the SIDs the server confirmed.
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

    /// <summary>
    /// Each call serializes a new request body; the caller owns and disposes the returned response.
    /// </summary>
    private async Task<HttpResponseMessage> SendBindChildrenAsync(
        HttpClient httpClient,
        DeviceCredentialRecord credential,
        List<string> childWindowsSids,
        Dictionary<string, string> childNicknames,
        Dictionary<string, string> childLinks,
        CancellationToken cancellationToken)
    {
        var request = new KeeperRemoteBindChildrenRequest
        {
            ChildWindowsSids = childWindowsSids,
            ChildNicknames = childNicknames,
            ChildLinks = childLinks
        };

        var relativePath = $"v1/devices/{Uri.EscapeDataString(credential.DeviceId)}/children";
        using var httpRequest = CreateJsonRequest(
            HttpMethod.Post,
            relativePath,
            JsonSerializer.SerializeToUtf8Bytes(request, KeeperRemoteJsonContext.Default.KeeperRemoteBindChildrenRequest));
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.AccessToken);
        return await httpClient.SendAsync(httpRequest, cancellationToken);
    }

    /// <summary>
    /// Shared final step of both enrollment paths. It reuses or creates the key pair, enrolls with
    /// the parent token, saves the device credential and then replaces this device's configuration.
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
        CancellationToken cancellationToken)
    {
        // Reusing a parseable stored key keeps the public key stable across re-enrollment;
        // otherwise a new pair is made here.
        var keyMaterial = EnsureKeyMaterial(_credentialStore.Load());
        var deviceName = FirstNonEmpty(requestedDeviceName, Environment.MachineName);
        var enrollResponse = await EnrollDeviceAsync(
            httpClient,
            parentSessionToken,
            email,
            deviceName,
            keyMaterial.PublicKeyPem,
            childWindowsSids,
            childNicknames,
            childLinks,
            cancellationToken);

        // These lifetimes have no fallback defaults, but zero or negative values are still raised
        // to 1 second.
        var now = DateTimeOffset.UtcNow;
        var credential = new DeviceCredentialRecord
        {
            SchemaVersion = 1,
            PrivateKeyPkcs8Base64 = keyMaterial.PrivateKeyPkcs8Base64,
            DeviceId = enrollResponse.DeviceId,
            AccessToken = enrollResponse.AccessToken,
            AccessTokenExpiresAtUtc = now.AddSeconds(Math.Max(1L, enrollResponse.AccessTokenExpiresInSeconds)),
            RefreshToken = enrollResponse.RefreshToken,
            RefreshTokenExpiresAtUtc = now.AddSeconds(Math.Max(1L, enrollResponse.RefreshTokenExpiresInSeconds)),
            EnrolledAtUtc = now,
            LastRefreshedAtUtc = now
        };
        // Saved before configuration, so reporting never sees an enabled configuration without a
        // credential.
        _credentialStore.Save(credential);

        // Replaces rather than merges: the watched SIDs, nicknames and links become exactly the
        // collections passed in, and the report status resets to "enrolled".
        CompanionConfiguration.SetRemoteEnabled(true);
        CompanionConfiguration.SetRemoteApiBaseUrl(apiBaseUrl);
        CompanionConfiguration.SetRemoteParentEmail(email);
        CompanionConfiguration.SetRemoteDeviceName(deviceName);
        CompanionConfiguration.SetRemoteDeviceId(enrollResponse.DeviceId);
        CompanionConfiguration.SetRemotePublicKeyPem(keyMaterial.PublicKeyPem);
        CompanionConfiguration.SetWatchedAccountSids(childWindowsSids);
        CompanionConfiguration.SetWatchedAccountNicknames(childNicknames);
        CompanionConfiguration.SetWatchedAccountChildIds(childLinks);
        CompanionConfiguration.SetRemoteLastReportStatus("enrolled");
        CompanionConfiguration.SetRemoteLastReportError(string.Empty);
        CompanionConfiguration.SetRemoteLastReportAtUtc(null);

        return new KeeperRemoteEnrollmentResult
        {
            Succeeded = true,
            DeviceId = enrollResponse.DeviceId,
            Message = "Keeper is connected. The safeguard service can now report system status with this device credential."
        };
    }

    /// <summary>
    /// Sends one usage snapshot per watched child SID. Each precondition failure writes a status
    /// code and error text and returns Skipped without throwing; the order is not enrolled,
    /// credential missing, token stale, then no child accounts.
    /// </summary>
    public async Task<KeeperRemoteReportResult> ReportStatusAsync(
        KeeperRemoteStatusReport report,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);

        var settings = LoadSettings();
        if (!settings.IsEnrolled)
        {
            CompanionConfiguration.SetRemoteLastReportStatus("not_enrolled");
            CompanionConfiguration.SetRemoteLastReportError("Remote Keeper reporting is not enrolled (no device id / children / API URL).");
            return new KeeperRemoteReportResult
            {
                Skipped = true,
                Message = "Remote Keeper reporting is not enrolled."
            };
        }

        // Loaded from the instance's store, which may hold a newer token than the one checked when
        // settings were read.
        var credential = _credentialStore.Load();
        if (credential is null || string.IsNullOrWhiteSpace(credential.DeviceId) || string.IsNullOrWhiteSpace(credential.AccessToken))
        {
            CompanionConfiguration.SetRemoteLastReportStatus("credential_missing");
            CompanionConfiguration.SetRemoteLastReportError("Remote Keeper credential is missing or unreadable.");
            return new KeeperRemoteReportResult
            {
                Skipped = true,
                Message = "Remote Keeper credential is missing or unreadable."
            };
        }

        // This method never refreshes the token itself; a stale token only skips this cycle.
        if (!credential.HasFreshAccessToken(AccessTokenFreshnessMargin))
        {
            CompanionConfiguration.SetRemoteLastReportStatus("token_stale");
            CompanionConfiguration.SetRemoteLastReportError(
                "The device access token is stale (is the SolleTor monitor service running?); retrying next cycle.");
            return new KeeperRemoteReportResult
            {
                Skipped = true,
                Message = "The device access token is stale (the monitor service refreshes it); retrying next cycle."
            };
        }

        List<string> childWindowsSids = NormalizeList(settings.ChildWindowsSids);
        if (childWindowsSids.Count == 0)
        {
            CompanionConfiguration.SetRemoteLastReportStatus("no_child_accounts");
            CompanionConfiguration.SetRemoteLastReportError("No child Windows SIDs are configured for remote Keeper reporting.");
            return new KeeperRemoteReportResult
            {
                Skipped = true,
                Message = "No child Windows SIDs are configured for remote Keeper reporting."
            };
        }

        try
        {
            var apiBaseUri = BuildBaseUri(settings.ApiBaseUrl);
            using var httpClient = CreateHttpClient(apiBaseUri);
            // Counts only SIDs whose report succeeded. If any SID fails, the catch below returns
            // without the count, although earlier SIDs were already sent.
            var reportedCount = 0;

            foreach (var childWindowsSid in childWindowsSids)
            {
                // Checked before each SID, so cancellation stops the loop between sends rather
                // than in the middle of one.
                cancellationToken.ThrowIfCancellationRequested();
                // A 401 here means the credential was rejected, usually because it was
                // refreshed since it was loaded. Re-read it once and retry so a freshly-rotated
                // token recovers in the same cycle.
                credential = await SendUsageWithRereadRetryAsync(httpClient, credential, childWindowsSid, report, cancellationToken);
                // Reached only when that SID's report succeeded, possibly after the one retry.
                reportedCount++;
            }

            // The success timestamp is written only after every SID has reported.
            var now = DateTimeOffset.UtcNow;
            CompanionConfiguration.SetRemoteLastReportStatus("reported");
            CompanionConfiguration.SetRemoteLastReportError(string.Empty);
            CompanionConfiguration.SetRemoteLastReportAtUtc(now);

            return new KeeperRemoteReportResult
            {
                Succeeded = true,
                ReportedChildCount = reportedCount,
                Message = $"Reported Keeper status for {reportedCount} child account(s)."
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than recorded, so the stored status keeps its
            // previous value.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception, including RemoteApiException and a failed credential reread, is
            // recorded as "failed" with its message and the current time, and returned as an
            // unsuccessful result.
            CompanionConfiguration.SetRemoteLastReportStatus("failed");
            CompanionConfiguration.SetRemoteLastReportError(ex.Message);
            CompanionConfiguration.SetRemoteLastReportAtUtc(DateTimeOffset.UtcNow);
            return new KeeperRemoteReportResult
            {
                Succeeded = false,
                Message = ex.Message
            };
        }
    }

    /// <summary>
    /// Returns the session token from a 2xx login; error statuses throw RemoteApiException through
    /// EnsureSuccessAsync.
    /// </summary>
    private async Task<string> LoginParentAsync(
        HttpClient httpClient,
        string email,
        string password,
        CancellationToken cancellationToken)
    {
        var request = new KeeperRemoteParentLoginRequest
        {
            Email = email,
            Password = password
        };

        using var httpRequest = CreateJsonRequest(
            HttpMethod.Post,
            "v1/parent-auth/login",
            JsonSerializer.SerializeToUtf8Bytes(request, KeeperRemoteJsonContext.Default.KeeperRemoteParentLoginRequest));

        using var response = await httpClient.SendAsync(httpRequest, cancellationToken);
        await EnsureSuccessAsync(response, "Parent login failed.", cancellationToken);
        var payload = await DeserializeAsync(
            response,
            KeeperRemoteJsonContext.Default.KeeperRemoteParentAuthResponse,
            cancellationToken);
        // A 2xx reply without a token still counts as failure, so callers never store a blank
        // session.
        if (string.IsNullOrWhiteSpace(payload.SessionToken))
        {
            throw new InvalidOperationException("Parent login did not return a session token.");
        }

        return payload.SessionToken;
    }

    /// <summary>
    /// Same contract as LoginParentAsync, for account creation.
    /// </summary>
    private async Task<string> SignupParentAsync(
        HttpClient httpClient,
        string email,
        string displayName,
        string password,
        CancellationToken cancellationToken)
    {
        // The consent flags are fixed to true because the caller has already required AcceptTerms;
        // platform and app-version strings are constants.
        var request = new KeeperRemoteParentSignupRequest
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

        using var httpRequest = CreateJsonRequest(
            HttpMethod.Post,
            "v1/parent-auth/signup",
            JsonSerializer.SerializeToUtf8Bytes(request, KeeperRemoteJsonContext.Default.KeeperRemoteParentSignupRequest));

        using var response = await httpClient.SendAsync(httpRequest, cancellationToken);
        await EnsureSuccessAsync(response, "Parent account creation failed.", cancellationToken);
        var payload = await DeserializeAsync(
            response,
            KeeperRemoteJsonContext.Default.KeeperRemoteParentAuthResponse,
            cancellationToken);
        if (string.IsNullOrWhiteSpace(payload.SessionToken))
        {
            throw new InvalidOperationException("Parent account creation did not return a session token.");
        }

        return payload.SessionToken;
    }

    /// <summary>
    /// Posts this device's public key and child selection with the parent bearer token and returns
    /// the raw response only when it is complete.
    /// </summary>
    private async Task<KeeperRemoteEnrollDeviceResponse> EnrollDeviceAsync(
        HttpClient httpClient,
        string parentSessionToken,
        string accountEmail,
        string deviceName,
        string publicKeyPem,
        List<string> childWindowsSids,
        Dictionary<string, string> childNicknames,
        Dictionary<string, string> childLinks,
        CancellationToken cancellationToken)
    {
        var enrollRequest = new KeeperRemoteEnrollDeviceRequest
        {
            AccountEmail = accountEmail,
            DeviceName = deviceName,
            MachineName = Environment.MachineName,
            MachineFingerprint = MachineFingerprint.Current,
            PublicKeyPem = publicKeyPem,
            ChildWindowsSids = childWindowsSids,
            ChildNicknames = childNicknames,
            ChildLinks = childLinks
        };

        using var httpRequest = CreateJsonRequest(
            HttpMethod.Post,
            "v1/device-auth/enroll",
            JsonSerializer.SerializeToUtf8Bytes(enrollRequest, KeeperRemoteJsonContext.Default.KeeperRemoteEnrollDeviceRequest));
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", parentSessionToken);

        using var response = await httpClient.SendAsync(httpRequest, cancellationToken);
        await EnsureSuccessAsync(response, "Keeper device enrollment failed.", cancellationToken);
        var payload = await DeserializeAsync(
            response,
            KeeperRemoteJsonContext.Default.KeeperRemoteEnrollDeviceResponse,
            cancellationToken);
        // A 2xx reply that lacks the device id or either token is treated as failure, so no
        // partial credential is ever saved.
        if (string.IsNullOrWhiteSpace(payload.DeviceId)
            || string.IsNullOrWhiteSpace(payload.AccessToken)
            || string.IsNullOrWhiteSpace(payload.RefreshToken))
        {
            throw new InvalidOperationException("Keeper device enrollment returned an incomplete credential.");
        }

        return payload;
    }

    /// <summary>
    /// Logs out on a best-effort basis: a blank token does nothing, the response status is never
    /// checked, and any exception except cancellation is swallowed.
    /// </summary>
    private static async Task LogoutParentAsync(
        HttpClient httpClient,
        string parentSessionToken,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(parentSessionToken))
        {
            return;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "v1/parent-auth/logout");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", parentSessionToken);
            using var response = await httpClient.SendAsync(request, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Reads the local device credential for post-enrollment operations, failing fast and
    /// descriptively when the computer was never enrolled or the access token is too stale
    /// to send (see the stale-token policy on <see cref="ReportStatusAsync"/>).
    /// </summary>
    private DeviceCredentialRecord RequireReadableCredential()
    {
        // Unlike ReportStatusAsync, which records a status and skips, this throws
        // InvalidOperationException so interactive callers can show the message.
        var credential = _credentialStore.Load();
        if (credential is null || string.IsNullOrWhiteSpace(credential.DeviceId) || string.IsNullOrWhiteSpace(credential.AccessToken))
        {
            throw new InvalidOperationException("This computer is not connected to a SolleTor account yet — sign in first.");
        }

        if (!credential.HasFreshAccessToken(AccessTokenFreshnessMargin))
        {
            throw new InvalidOperationException(
                "The device access token is stale (is the SolleTor monitor service running?). Try again in a minute.");
        }

        return credential;
    }

    /// <summary>
    /// Re-reads the stored credential after a 401 and returns it only when the token has since
    /// been rotated and is fresh; otherwise throws so the caller surfaces a clean
    /// "stale, retry later" error instead of hammering the API with a dead token.
    /// </summary>
    private DeviceCredentialRecord RereadCredentialAfterUnauthorized(DeviceCredentialRecord previous)
    {
        // All three conditions must hold. A token identical to the rejected one is refused even
        // when its expiry still looks fresh, because the server has just rejected that exact
        // value.
        DeviceCredentialRecord? reread = _credentialStore.Load();
        if (reread is not null
            && reread.HasFreshAccessToken(AccessTokenFreshnessMargin)
            && !string.Equals(reread.AccessToken, previous.AccessToken, StringComparison.Ordinal))
        {
            return reread;
        }

        throw new InvalidOperationException(
            "The device credential was rejected and no fresher one is available yet (the SolleTor monitor service refreshes it). Try again in a minute.");
    }

    /// <summary>
    /// Returns the credential that worked, and ReportStatusAsync passes it on to the remaining
    /// SIDs. Success without a 401 returns the input unchanged; any other error status throws
    /// through EnsureSuccessAsync.
    /// </summary>
    private async Task<DeviceCredentialRecord> SendUsageWithRereadRetryAsync(
        HttpClient httpClient,
        DeviceCredentialRecord credential,
        string childWindowsSid,
        KeeperRemoteStatusReport report,
        CancellationToken cancellationToken)
    {
        // Owned here and disposed in the finally block on every path, including the retry and a
        // throwing reread.
        var firstResponse = await SendUsageAsync(httpClient, credential, childWindowsSid, report, cancellationToken);
        try
        {
            if (firstResponse.StatusCode != HttpStatusCode.Unauthorized)
            {
                await EnsureSuccessAsync(firstResponse, "Keeper status report failed.", cancellationToken);
                return credential;
            }

            var reread = RereadCredentialAfterUnauthorized(credential);
            // The retry response has its own using, so both responses are released.
            using var retryResponse = await SendUsageAsync(httpClient, reread, childWindowsSid, report, cancellationToken);
            await EnsureSuccessAsync(retryResponse, "Keeper status report failed after re-reading the device credential.", cancellationToken);
            return reread;
        }
        finally
        {
            firstResponse.Dispose();
        }
    }

    /// <summary>
    /// The payload is built on each call, so a retry carries a new report id, sequence and
    /// timestamps rather than repeating the first attempt's.
    /// </summary>
    private async Task<HttpResponseMessage> SendUsageAsync(
        HttpClient httpClient,
        DeviceCredentialRecord credential,
        string childWindowsSid,
        KeeperRemoteStatusReport report,
        CancellationToken cancellationToken)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(
            CreateUsagePayload(childWindowsSid, report), KeeperRemoteJsonContext.Default.KeeperRemoteUsageSnapshotRequest);

        var relativePath = $"v1/devices/{Uri.EscapeDataString(credential.DeviceId)}/usage";
        using var httpRequest = CreateJsonRequest(HttpMethod.Post, relativePath, json);
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.AccessToken);

        return await httpClient.SendAsync(httpRequest, cancellationToken);
    }

    /// <summary>
    /// Builds one snapshot for one child SID; the same status appears as a warning, as an
    /// active-target entry and as KeeperStatus under RemainingTimeSnapshot.
    /// </summary>
    private static KeeperRemoteUsageSnapshotRequest CreateUsagePayload(string childWindowsSid, KeeperRemoteStatusReport report)
    {
        // One clock reading feeds DetectedAt, GeneratedAt, the sequence number and the usage date,
        // so they agree with each other.
        var now = DateTimeOffset.UtcNow;
        var generatedAt = FormatUtcTimestamp(now);
        // Copied into a case-insensitive dictionary; keys that differ only in case make
        // ToDictionary throw, and ReportStatusAsync then records "failed".
        var details = report.Details.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        // A blank source, event kind or severity falls back to its default; affected files are
        // trimmed, blanks dropped and case-insensitive duplicates removed.
        var warning = new KeeperRemoteWarningPayload
        {
            Source = FirstNonEmpty(report.Source, "solletor_keeper"),
            EventKind = FirstNonEmpty(report.EventKind, "keeper_status"),
            Severity = FirstNonEmpty(report.Severity, "healthy"),
            Summary = report.Summary,
            ViolationDetected = report.ViolationDetected,
            AutoRepairAttempted = report.AutoRepairAttempted,
            AutoRepairSucceeded = report.AutoRepairSucceeded,
            AffectedFiles = NormalizeList(report.AffectedFiles),
            Details = details,
            DetectedAt = generatedAt
        };

        // The report id is a fresh GUID without hyphens, the sequence is Unix milliseconds, and
        // the usage date is the UTC calendar day. Warnings stay empty only when IsHealthy holds;
        // otherwise they carry the single warning built above.
        return new KeeperRemoteUsageSnapshotRequest
        {
            ReportId = $"keeper-{Guid.NewGuid():N}",
            ReportSequence = now.ToUnixTimeMilliseconds(),
            ChildPlatformId = childWindowsSid,
            RuntimeSessionId = "solletor-keeper-safeguard",
            UsageDate = now.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            GeneratedAt = generatedAt,
            Targets = new List<KeeperRemoteUsageTargetSnapshot>(),
            Status = new KeeperRemoteUsageStatusSnapshot
            {
                ActiveTargets = new List<KeeperRemoteStatusActivity>
                {
                    new()
                    {
                        // The activity repeats the warning's defaults, so each report lists
                        // exactly one active target.
                        Source = FirstNonEmpty(report.Source, "solletor_keeper"),
                        EventKind = FirstNonEmpty(report.EventKind, "keeper_status"),
                        Severity = FirstNonEmpty(report.Severity, "healthy")
                    }
                },
                Warnings = IsHealthy(report) && !report.AutoRepairAttempted && !report.ViolationDetected
                    ? new List<KeeperRemoteWarningPayload>()
                    : new List<KeeperRemoteWarningPayload> { warning },
                BlockedTargets = new List<KeeperRemoteBlockedTarget>(),
                RemainingTimeSnapshot = new KeeperRemoteRemainingStatusSnapshot
                {
                    KeeperStatus = new KeeperRemoteStatePayload
                    {
                        Source = warning.Source,
                        EventKind = warning.EventKind,
                        Severity = warning.Severity,
                        Summary = warning.Summary,
                        ViolationDetected = warning.ViolationDetected,
                        AutoRepairAttempted = warning.AutoRepairAttempted,
                        AutoRepairSucceeded = warning.AutoRepairSucceeded,
                        AffectedFiles = warning.AffectedFiles,
                        Details = warning.Details,
                        GeneratedAt = generatedAt
                    }
                }
            }
        };
    }

    /// <summary>
    /// Both the PKCS#8 parse and the public-key derivation must succeed before the stored key is
    /// reused; a missing record or a failure at either step creates a new pair.
    /// </summary>
    private static KeeperRemoteClient.KeyMaterial EnsureKeyMaterial(DeviceCredentialRecord? existingCredential)
    {
        // Reuse the existing keypair across re-enrollments so the device's identity
        // (and the public key the server already pinned) stays stable. Anything that fails
        // the parse check regenerates a fresh keypair.
        if (existingCredential?.TryGetEcPrivateKeyPkcs8() is not null)
        {
            var derivedPublicKeyPem = existingCredential.TryDerivePublicKeyPem();
            if (derivedPublicKeyPem is not null)
            {
                return new KeeperRemoteClient.KeyMaterial(
                    PrivateKeyPkcs8Base64: existingCredential.PrivateKeyPkcs8Base64,
                    PublicKeyPem: derivedPublicKeyPem);
            }
        }

        // The new private key is base64-encoded so it matches the stored PrivateKeyPkcs8Base64
        // format.
        var (privateKeyPkcs8, publicKeyPem) = DeviceProof.CreateKeyPair();
        return new KeeperRemoteClient.KeyMaterial(
            PrivateKeyPkcs8Base64: Convert.ToBase64String(privateKeyPkcs8),
            PublicKeyPem: publicKeyPem);
    }

    /// <summary>
    /// Builds the handler chain outermost first: user agent, then API-version check, then transient
    /// retry. The base address comes from SolleTorApiBasePath.ApiRoot, and every relative path here
    /// resolves against it.
    /// </summary>
    internal HttpClient CreateHttpClient(Uri origin)
    {
        // HttpClient disposes the handler chain along with itself, so callers only need to dispose
        // the client.
        return new HttpClient(new UserAgentHandler(UserAgent,
                   new ApiVersionHandler(_apiVersionMismatches,
                       new TransientRetryHandler())))
        {
            BaseAddress = SolleTorApiBasePath.ApiRoot(origin),
            Timeout = TimeSpan.FromSeconds(RequestTimeoutSeconds)
        };
    }

    /// <summary>
    /// The bytes are already UTF-8 from SerializeToUtf8Bytes, which matches the declared charset.
    /// </summary>
    private static HttpRequestMessage CreateJsonRequest(HttpMethod method, string relativePath, byte[] bodyBytes)
    {
        return new HttpRequestMessage(method, relativePath)
        {
            Content = new ByteArrayContent(bodyBytes) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" } } }
        };
    }

    /// <summary>
    /// Throws when the body is the JSON literal null; malformed JSON raises JsonException from the
    /// serializer.
    /// </summary>
    private static async Task<T> DeserializeAsync<T>(
        HttpResponseMessage response,
        JsonTypeInfo<T> jsonTypeInfo,
        CancellationToken cancellationToken)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var payload = await JsonSerializer.DeserializeAsync(stream, jsonTypeInfo, cancellationToken);
        if (payload is null)
        {
            throw new InvalidOperationException("Remote API returned an empty response.");
        }

        return payload;
    }

    /// <summary>
    /// Turns an error status into RemoteApiException, keeping the status code. An empty body falls
    /// back to the reason phrase, and a long body is cut to 700 characters; for example, a 403
    /// gives "Parent login failed. HTTP 403: " followed by the body.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string failurePrefix, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        var suffix = string.IsNullOrWhiteSpace(body) ? response.ReasonPhrase : Trim(body, 700);
        throw new RemoteApiException($"{failurePrefix} HTTP {(int)response.StatusCode}: {suffix}", response.StatusCode);
    }

    /// <summary>
    /// Runs only after a successful sign-in or signup; it fills in the machine name only when no
    /// device name was set, leaving an existing one alone.
    /// </summary>
    private static void SaveParentAccountSettings(string apiBaseUrl, string email)
    {
        CompanionConfiguration.SetRemoteApiBaseUrl(apiBaseUrl);
        CompanionConfiguration.SetRemoteParentEmail(email);
        if (string.IsNullOrWhiteSpace(CompanionConfiguration.GetRemoteDeviceName()))
        {
            CompanionConfiguration.SetRemoteDeviceName(Environment.MachineName);
        }
    }

    private static Uri BuildBaseUri(string apiBaseUrl)
    {
        var normalized = NormalizeRequired(apiBaseUrl, "API base URL is required.").TrimEnd('/');
        if (!Uri.TryCreate($"{normalized}/", UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException("API base URL must be an absolute URL.");
        }

        if (uri.Scheme is not ("http" or "https"))
        {
            throw new InvalidOperationException("API base URL must use http or https.");
        }

        return uri;
    }

    /// <summary>
    /// Filters a map down to the selected SIDs. Keys and SIDs are trimmed and compared
    /// case-insensitively, and blank values are dropped; for example, SIDs ["S-1"] with {" s-1 ": "
    /// Ann ", "S-2": "Bo"} give {"S-1": "Ann"}, keyed by the SID's spelling.
    /// </summary>
    private static Dictionary<string, string> BuildSidKeyedMap(IEnumerable<string> childWindowsSids, IReadOnlyDictionary<string, string>? valueSource)
    {
        var keyed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (valueSource is null || valueSource.Count == 0)
        {
            return keyed;
        }

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in valueSource)
        {
            if (!string.IsNullOrWhiteSpace(pair.Key))
            {
                // When two source keys trim to the same value, the later one wins.
                values[pair.Key.Trim()] = pair.Value;
            }
        }

        foreach (var sid in childWindowsSids)
        {
            if (string.IsNullOrWhiteSpace(sid))
            {
                continue;
            }

            var normalizedSid = sid.Trim();
            if (values.TryGetValue(normalizedSid, out string? value) && !string.IsNullOrWhiteSpace(value))
            {
                keyed[normalizedSid] = value.Trim();
            }
        }

        return keyed;
    }

    /// <summary>
    /// Trims each entry, drops null or blank ones and removes case-insensitive duplicates while
    /// keeping the first occurrence and the original order.
    /// </summary>
    private static List<string> NormalizeList(IEnumerable<string> values)
    {
        return values
            .Select(value => value?.Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Trims and rejects blank input with the given message, so every required field is stored
    /// trimmed.
    /// </summary>
    private static string NormalizeRequired(string value, string message)
    {
        var normalized = value.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            throw new InvalidOperationException(message);
        }

        return normalized;
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when there is none; for
    /// example, (null, "  ", " x ") gives "x".
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Healthy means severity "healthy" in any casing, no violation and no repair attempt; anything
    /// else makes CreateUsagePayload include the warning.
    /// </summary>
    private static bool IsHealthy(KeeperRemoteStatusReport report)
    {
        return string.Equals(report.Severity, "healthy", StringComparison.OrdinalIgnoreCase)
            && !report.ViolationDetected
            && !report.AutoRepairAttempted;
    }

    private static string FormatUtcTimestamp(DateTimeOffset value)
    {
        // Always UTC with millisecond precision and a literal Z, formatted with the invariant
        // culture so it does not depend on the machine's locale.
        return value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }

    private static string Trim(string value, int maxLength)
    {
        var trimmed = value.Trim();
        // Trims first and then cuts to at most maxLength UTF-16 characters.
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength];
    }

    /// <summary>
    /// Pairs the base64 PKCS#8 private key that gets stored with the PEM public key that gets sent
    /// to the server.
    /// </summary>
    private sealed record KeyMaterial(string PrivateKeyPkcs8Base64, string PublicKeyPem);

    /// <summary>
    /// Keeper-side parent-auth cache. Holds the bearer token + the API base URL that issued
    /// it, so the wizard's Child Accounts step can list / create children and POST
    /// <c>/v1/device-auth/enroll</c> without prompting for the password a second time.
    /// <para>
    /// Lives only in memory — never written to disk.
    /// </para>
    /// </summary>
    private sealed record ParentSessionHandle(Uri BaseUri, string Token);
}
