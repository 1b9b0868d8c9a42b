/*
 * Client side of a JSON exchange over local named pipes with a companion process, plus the writer
 * for the reply format. Each public call opens its own NamedPipeClientStream to the local machine,
 * connects within timeoutMs and tries to switch to message read mode. It then writes one request
 * object built by hand with Utf8JsonWriter. WakeAsync reads once and discards the reply; the other
 * calls gather the whole reply and turn it into a CompanionPipeResponse through
 * DeserializeResponse. No state is shared between calls. Read-side IO, mode and JSON failures
 * become CompanionPipeResponse.NoResponse(), while a non-positive timeout, connect or write
 * failures and cancellation reach the caller as exceptions.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolleTor.Monitor.Contracts;

namespace SolleTor.Monitor.NamedPipes;

[JsonSerializable(typeof(CompanionPipeRequest))]
[JsonSerializable(typeof(CompanionPipeResponse))]
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
internal partial class CompanionPipeJsonSerializerContext : JsonSerializerContext;

public static partial class CompanionPipeProtocol
{
    /// <summary>
    /// Builds the older plain-text wake form: the fixed LegacyWakeProtocolLine followed by a single
    /// LF, with no JSON; WakeAsync sends a JSON object instead.
    /// </summary>
    public static string CreateWakeCommand() =>
        CompanionPipeConstants.LegacyWakeProtocolLine + "\n";

    /// <summary>
    /// Non-silent overload: forwards to the bool overload with silent set to false, so the request
    /// carries mode "wake".
    /// </summary>
    public static async ValueTask WakeAsync(
        int timeoutMs = CompanionPipeConstants.DefaultWakeTimeoutMs,
        CancellationToken cancellationToken = default) =>
        await WakeAsync(false, timeoutMs, cancellationToken);

    /// <summary>
    /// Sends one wake or silent request, then waits for at most one read of the reply and ignores
    /// what it contains. The call completes once reply bytes arrive, the companion closes the pipe
    /// or the read fails with an IO or state error. timeoutMs bounds only the connect step here and
    /// also feeds the response_timeout_ms value written into the request.
    /// </summary>
    public static async ValueTask WakeAsync(
        bool silent,
        int timeoutMs = CompanionPipeConstants.DefaultWakeTimeoutMs,
        CancellationToken cancellationToken = default)
    {
        // A zero or negative timeout is rejected before any pipe is created, so an invalid call
        // never opens a handle.
        if (timeoutMs <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(timeoutMs));
        }

        // Server "." is the local machine. Asynchronous options let the awaited connect, write and
        // read run without blocking a thread, and await using disposes the pipe on every exit
        // path, including exceptions.
        await using var client = new NamedPipeClientStream(
            ".",
            CompanionPipeConstants.WakePipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous);

        // ConnectAsync throws TimeoutException if no server instance accepts within timeoutMs; it
        // sits outside any try block, so that exception and cancellation propagate to the caller.
        await client.ConnectAsync(timeoutMs, cancellationToken);

        // Message mode makes each server write arrive as a distinct message, which lets
        // IsMessageComplete mark the end of a reply; switching is best-effort and the call carries
        // on in byte mode where the platform refuses.
        try
        {
            client.ReadMode = PipeTransmissionMode.Message;
        }
        catch (PlatformNotSupportedException)
        {
            // Android and other non-Windows hosts use byte-oriented Unix pipes.
        }

        // The wake and silent requests differ only in their mode string; both carry fixed
        // 65536-byte caps and the shortened response timeout.
        var requestBytes = silent
            ? CreateSilentRequestBytes(timeoutMs)
            : CreateWakeRequestBytes(timeoutMs);

        // The whole request goes out in a single write, so in message mode the server receives it
        // as one message.
        await client.WriteAsync(requestBytes, cancellationToken);
        // Flushing before the read keeps the request from sitting in a buffer while this side
        // waits for a reply.
        await client.FlushAsync(cancellationToken);

        // 512 bytes is enough to see that a reply has started; anything beyond the first read is
        // left unread and dropped when the pipe is disposed.
        var buffer = new byte[512];

        try
        {
            // The byte count and contents are discarded; the read only serves to wait until the
            // companion answers or closes. A zero-byte read, meaning the other end closed, also
            // ends the wait normally.
            _ = await client.ReadAsync(buffer, cancellationToken);
        }
        catch (IOException)
        {
            // The receiving companion may close without response.
        }
        catch (InvalidOperationException)
        {
            // The receiving companion may close without response.
        }
    }

    /// <summary>
    /// Sends a "checkpoint" request carrying the service name, root path, gap value and unit, start
    /// time and optional report time, then reads the full reply. Returns the parsed response, or
    /// NoResponse() when the reply is empty, broken off by an IO error, blocked by the pipe's
    /// state, or not valid JSON.
    /// </summary>
    public static async ValueTask<CompanionPipeResponse?> CheckpointAsync(
        string serviceName,
        string relativeRootPath,
        int gapMinValue,
        string gapUnit,
        DateTimeOffset startAtUtc,
        DateTimeOffset? reportedAtUtc = null,
        int timeoutMs = CompanionPipeConstants.DefaultWakeTimeoutMs,
        CancellationToken cancellationToken = default)
    {
        // Same guard as the wake path: timeoutMs must be positive because it bounds the connect
        // and becomes the upper limit for response_timeout_ms.
        if (timeoutMs <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(timeoutMs));
        }

        // Uses the same WakePipeName as WakeAsync, so wake and checkpoint requests share one pipe
        // name and are told apart only by their mode field.
        await using var client = new NamedPipeClientStream(
            ".",
            CompanionPipeConstants.WakePipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous);

        // A connect timeout or cancellation here propagates; only the read phase below is turned
        // into NoResponse().
        await client.ConnectAsync(timeoutMs, cancellationToken);

        try
        {
            client.ReadMode = PipeTransmissionMode.Message;
        }
        catch (PlatformNotSupportedException)
        {
            // Android and other non-Windows hosts use byte-oriented Unix pipes.
        }

        // Only checkpoint fields are set. MaxRequestBytes and MaxResponseBytes keep the record
        // defaults of 65536, and ResponseTimeoutMs stays 0, which CreateRequestBytes replaces with
        // a value derived from timeoutMs.
        var request = new CompanionPipeRequest
        {
            Mode = "checkpoint",
            ServiceName = serviceName,
            RelativeRootPath = relativeRootPath,
            GapMinValue = gapMinValue,
            GapUnit = gapUnit,
            StartAtUtc = startAtUtc,
            ReportedAtUtc = reportedAtUtc
        };

        // CreateRequestBytes clamps the limits and the timeout before writing; with the default
        // 250 ms timeout the request carries response_timeout_ms 249.
        var requestBytes = CreateRequestBytes(request, timeoutMs);
        await client.WriteAsync(requestBytes, cancellationToken);
        await client.FlushAsync(cancellationToken);

        // Everything from the first read to parsing sits in this try, so a broken or malformed
        // reply yields NoResponse() instead of an exception; cancellation is not caught and still
        // propagates.
        try
        {
            // A reply can span several 4096-byte reads, so the chunks are collected here until the
            // message ends.
            using var memory = new MemoryStream();
            var buffer = new byte[4096];

            // The loop ends normally only when IsMessageComplete reports the end of the current
            // message. A read that returns part of a longer message continues, and a zero-byte
            // read on an unfinished message yields and reads again.
            while (true)
            {
                var read = await client.ReadAsync(buffer, cancellationToken);

                if (read > 0)
                {
                    memory.Write(buffer, 0, read);

                    // Example: a 6000-byte reply arrives as 4096 bytes with IsMessageComplete
                    // false, then 1904 bytes with it true, leaving 6000 bytes in memory and ending
                    // the loop.
                    if (client.IsMessageComplete)
                    {
                        break;
                    }

                    continue;
                }

                // A zero-byte read on a message already marked complete, as with an empty message,
                // ends the loop with whatever was gathered, possibly nothing.
                if (client.IsMessageComplete)
                {
                    break;
                }

                // Yielding lets other queued work run before the next read attempt instead of
                // re-entering the read synchronously.
                await Task.Yield();
            }

            var responseBytes = memory.ToArray();
            // An empty reply counts as no answer rather than going to the JSON parser, which would
            // reject zero bytes with a JsonException.
            if (responseBytes.Length == 0)
            {
                return CompanionPipeResponse.NoResponse();
            }

            // DeserializeResponse throws JsonException on malformed JSON, which the catch below
            // turns into NoResponse().
            return DeserializeResponse(responseBytes);
        }
        catch (IOException)
        {
            // IOException covers a pipe that breaks or closes partway through the reply.
            return CompanionPipeResponse.NoResponse();
        }
        catch (InvalidOperationException)
        {
            // InvalidOperationException, raised by the pipe when its state does not allow the read
            // or property access, also leads to the no-answer result.
            return CompanionPipeResponse.NoResponse();
        }
        catch (JsonException)
        {
            // Malformed or mistyped JSON ends the same way, so callers see the single error value
            // "no_response" for any unreadable reply.
            return CompanionPipeResponse.NoResponse();
        }
    }

    /// <summary>
    /// Sends a "control_write" request carrying any mix of optional commands and returns the parsed
    /// reply, or NoResponse() when the reply cannot be read. Null arguments stay null. List
    /// arguments are copied with ToList, so later changes to the caller's lists do not affect the
    /// bytes written. CreateRequestBytes leaves out an empty list just as it leaves out null.
    /// </summary>
    public static async ValueTask<CompanionPipeResponse?> ControlWriteAsync(
        string? lockSummarySeal = null,
        IReadOnlyList<CompanionProcessCloseCommand>? processCloseCommands = null,
        IReadOnlyList<CompanionExecutableOverrideCandidate>? executableOverrideCandidates = null,
        string? acknowledgePathPolicyDiagnosticId = null,
        string? requestVpnRecovery = null,
        IReadOnlyList<CompanionPathPermissionGrantCommand>? grantPathPermissions = null,
        IReadOnlyList<CompanionCasptExecutableCommand>? casptExecutables = null,
        IReadOnlyList<CompanionPerAppLimitCommand>? perAppLimits = null,
        IReadOnlyList<CompanionPerAppLimitCommand>? clearPerAppLimits = null,
        int timeoutMs = CompanionPipeConstants.DefaultWakeTimeoutMs,
        CancellationToken cancellationToken = default)
    {
        // The timeout is checked before connecting, as in every other pipe call here.
        if (timeoutMs <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(timeoutMs));
        }

        // Like CheckpointAsync this targets WakePipeName, whereas ControlPathAsync and
        // SendPlatformStateAsync connect to the name returned by PipeName().
        await using var client = new NamedPipeClientStream(
            ".",
            CompanionPipeConstants.WakePipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous);

        // The connect step is outside the try below, so a missing server surfaces as
        // TimeoutException and not as NoResponse().
        await client.ConnectAsync(timeoutMs, cancellationToken);

        try
        {
            client.ReadMode = PipeTransmissionMode.Message;
        }
        catch (PlatformNotSupportedException)
        {
            // Android and other non-Windows hosts use byte-oriented Unix pipes.
        }

        // The checkpoint fields are not set here, so they keep their record defaults; each list is
        // copied only when the caller passed one.
        var request = new CompanionPipeRequest
        {
            Mode = "control_write",
            LockSummarySeal = lockSummarySeal,
            ProcessCloseCommands = processCloseCommands?.ToList(),
            ExecutableOverrideCandidates = executableOverrideCandidates?.ToList(),
            AcknowledgePathPolicyDiagnosticId = acknowledgePathPolicyDiagnosticId,
            RequestVpnRecovery = requestVpnRecovery,
            GrantPathPermissions = grantPathPermissions?.ToList(),
            CasptExecutables = casptExecutables?.ToList(),
            PerAppLimits = perAppLimits?.ToList(),
            ClearPerAppLimits = clearPerAppLimits?.ToList()
        };

        // In the written JSON, clear_per_app_limits comes before per_app_limits, and clear entries
        // carry only package, user, uid and quota group.
        var requestBytes = CreateRequestBytes(request, timeoutMs);
        await client.WriteAsync(requestBytes, cancellationToken);
        await client.FlushAsync(cancellationToken);

        try
        {
            using var memory = new MemoryStream();
            var buffer = new byte[4096];

            // Same message-accumulation loop as in CheckpointAsync: reads are appended until
            // IsMessageComplete is true.
            while (true)
            {
                var read = await client.ReadAsync(buffer, cancellationToken);

                if (read > 0)
                {
                    memory.Write(buffer, 0, read);

                    if (client.IsMessageComplete)
                    {
                        break;
                    }

                    continue;
                }

                if (client.IsMessageComplete)
                {
                    break;
                }

                await Task.Yield();
            }

            // ToArray copies the gathered bytes out before the MemoryStream is disposed at the end
            // of the try block.
            var responseBytes = memory.ToArray();
            if (responseBytes.Length == 0)
            {
                return CompanionPipeResponse.NoResponse();
            }

            return DeserializeResponse(responseBytes);
        }
        catch (IOException)
        {
            return CompanionPipeResponse.NoResponse();
        }
        catch (InvalidOperationException)
        {
            return CompanionPipeResponse.NoResponse();
        }
        catch (JsonException)
        {
            return CompanionPipeResponse.NoResponse();
        }
    }

    /// <summary>
    /// Sends a "control_path" request for one path and target process id and returns the parsed
    /// reply or NoResponse(). A targetPid of 0 is still sent, because target_pid is written
    /// whenever requested_path is present.
    /// </summary>
    public static async ValueTask<CompanionPipeResponse?> ControlPathAsync(
        string requestedPath,
        int targetPid = 0,
        int timeoutMs = CompanionPipeConstants.DefaultWakeTimeoutMs,
        CancellationToken cancellationToken = default)
    {
        if (timeoutMs <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(timeoutMs));
        }

        // Connects to the name returned by PipeName() rather than WakePipeName.
        await using var client = new NamedPipeClientStream(
            ".",
            PipeName(),
            PipeDirection.InOut,
            PipeOptions.Asynchronous);

        // A connect failure propagates here, just as in the wake-pipe methods.
        await client.ConnectAsync(timeoutMs, cancellationToken);

        try
        {
            client.ReadMode = PipeTransmissionMode.Message;
        }
        catch (PlatformNotSupportedException)
        {
            // Android and other non-Windows hosts use byte-oriented Unix pipes.
        }

        // Only RequestedPath and TargetPid are set; RequestedPath has to be non-null for either
        // requested_path or target_pid to appear in the JSON.
        var request = new CompanionPipeRequest
        {
            Mode = "control_path",
            RequestedPath = requestedPath,
            TargetPid = targetPid
        };

        // The limit fields come from the record defaults through CreateRequestBytes, so this
        // request carries 65536-byte caps and timeoutMs minus one as its response timeout.
        var requestBytes = CreateRequestBytes(request, timeoutMs);
        await client.WriteAsync(requestBytes, cancellationToken);
        await client.FlushAsync(cancellationToken);

        try
        {
            using var memory = new MemoryStream();
            var buffer = new byte[4096];

            while (true)
            {
                var read = await client.ReadAsync(buffer, cancellationToken);

                if (read > 0)
                {
                    memory.Write(buffer, 0, read);

                    if (client.IsMessageComplete)
                    {
                        break;
                    }

                    continue;
                }

                if (client.IsMessageComplete)
                {
                    break;
                }

                await Task.Yield();
            }

            var responseBytes = memory.ToArray();
            if (responseBytes.Length == 0)
            {
                return CompanionPipeResponse.NoResponse();
            }

            return DeserializeResponse(responseBytes);
        }
        catch (IOException)
        {
            return CompanionPipeResponse.NoResponse();
        }
        catch (InvalidOperationException)
        {
            return CompanionPipeResponse.NoResponse();
        }
        catch (JsonException)
        {
            return CompanionPipeResponse.NoResponse();
        }
    }

    /// <summary>
    /// Shorthand for ControlWriteAsync that passes only the lock summary seal and process close
    /// commands; every other control argument stays null and is left out of the request.
    /// </summary>
    public static async ValueTask<CompanionPipeResponse?> WriteSharedStateAsync(
        string? lockSummarySeal = null,
        IReadOnlyList<CompanionProcessCloseCommand>? processCloseCommands = null,
        int timeoutMs = CompanionPipeConstants.DefaultWakeTimeoutMs,
        CancellationToken cancellationToken = default) =>
        await ControlWriteAsync(
            lockSummarySeal: lockSummarySeal,
            processCloseCommands: processCloseCommands,
            timeoutMs: timeoutMs,
            cancellationToken: cancellationToken);

    /// <summary>
    /// Sends a "platform_state" request reporting service state and lists, then returns the parsed
    /// reply or NoResponse(). statuses and notifications are required: ToList on a null list throws
    /// ArgumentNullException after the pipe has connected but before anything is written.
    /// </summary>
    public static async ValueTask<CompanionPipeResponse?> SendPlatformStateAsync(
        string serviceName,
        string serviceStatus,
        IReadOnlyList<CompanionQuotaStatus> statuses,
        IReadOnlyList<CompanionNotification> notifications,
        IReadOnlyList<CompanionWatchedApp>? watchedApps = null,
        IReadOnlyList<CompanionPathPermissionRequest>? pathPermissionRequests = null,
        IReadOnlyList<CompanionUnknownAppCandidate>? unknownAppCandidates = null,
        IReadOnlyList<CompanionApprovedApp>? approvedApps = null,
        CompanionDeviceLockCommand? deviceLockCommand = null,
        IReadOnlyList<CompanionProcessCloseCommand>? processCloseCommands = null,
        CompanionControlResult? controlResult = null,
        IReadOnlyList<CompanionWebVerdict>? webVerdicts = null,
        IReadOnlyList<CompanionGuidanceMessage>? guidanceMessages = null,
        string? error = null,
        int timeoutMs = CompanionPipeConstants.DefaultWakeTimeoutMs,
        CancellationToken cancellationToken = default)
    {
        if (timeoutMs <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(timeoutMs));
        }

        // Shares the PipeName() endpoint with ControlPathAsync, so both requests go to the same
        // named pipe.
        await using var client = new NamedPipeClientStream(
            ".",
            PipeName(),
            PipeDirection.InOut,
            PipeOptions.Asynchronous);

        await client.ConnectAsync(timeoutMs, cancellationToken);

        try
        {
            client.ReadMode = PipeTransmissionMode.Message;
        }
        catch (PlatformNotSupportedException)
        {
            // Android and other non-Windows hosts use byte-oriented Unix pipes.
        }

        var request = new CompanionPipeRequest
        {
            Mode = "platform_state",
            ServiceName = serviceName,
            ServiceStatus = serviceStatus,
            Statuses = statuses.ToList(),
            Notifications = notifications.ToList(),
            WatchedApps = watchedApps?.ToList(),
            PathPermissionRequests = pathPermissionRequests?.ToList(),
            UnknownAppCandidates = unknownAppCandidates?.ToList(),
            ApprovedApps = approvedApps?.ToList(),
            DeviceLockCommand = deviceLockCommand,
            ProcessCloseCommands = processCloseCommands?.ToList(),
            ControlResult = controlResult,
            WebVerdicts = webVerdicts?.ToList(),
            GuidanceMessages = guidanceMessages?.ToList(),
            Error = error
        };

        // Non-empty ProcessCloseCommands are written as process_close_commands, with serial and
        // issued_at as strings.
        var requestBytes = CreateRequestBytes(request, timeoutMs);
        await client.WriteAsync(requestBytes, cancellationToken);
        await client.FlushAsync(cancellationToken);

        // The reply is read like the other full requests, so the result can carry any of the
        // response lists or come back as NoResponse().
        try
        {
            using var memory = new MemoryStream();
            var buffer = new byte[4096];

            while (true)
            {
                var read = await client.ReadAsync(buffer, cancellationToken);

                if (read > 0)
                {
                    memory.Write(buffer, 0, read);

                    if (client.IsMessageComplete)
                    {
                        break;
                    }

                    continue;
                }

                if (client.IsMessageComplete)
                {
                    break;
                }

                await Task.Yield();
            }

            var responseBytes = memory.ToArray();
            if (responseBytes.Length == 0)
            {
                return CompanionPipeResponse.NoResponse();
            }

            return DeserializeResponse(responseBytes);
        }
        catch (IOException)
        {
            return CompanionPipeResponse.NoResponse();
        }
        catch (InvalidOperationException)
        {
            return CompanionPipeResponse.NoResponse();
        }
        catch (JsonException)
        {
            return CompanionPipeResponse.NoResponse();
        }
    }

    /// <summary>
    /// Turns a request record into one UTF-8 JSON object with snake_case keys, after replacing the
    /// size limits and response timeout with bounded copies. Some keys are always written: mode,
    /// relative_root_path, gap_min_value, gap_unit, start_at_utc and the three limits. The rest
    /// appear only when non-null, and lists only when they hold at least one entry. Integers such
    /// as serial, user_id and uid go out as invariant-culture strings, while gap_min_value,
    /// sequence, thresholds and versions stay JSON numbers.
    /// </summary>
    private static byte[] CreateRequestBytes(
        CompanionPipeRequest request,
        int timeoutMs)
    {
        // The with expression builds a new record, so the caller's request keeps its own values.
        // Examples: MaxRequestBytes 0 or -5 falls back to 65536, and 1000000 is cut to 524288. A
        // ResponseTimeoutMs of 0 with timeoutMs 250 takes 250, which is clamped to 249; 500 is
        // also clamped to 249. With timeoutMs 1 the upper bound is Math.Max(1, 0) = 1, so the
        // result is 1.
        request = request with
        {
            // These explicit bounds are defense-in-depth against
            // direct JSON tampering with the service pipe. The Android receiver can lower
            // them but never raise above the release cap.
            MaxRequestBytes = Math.Clamp(
                request.MaxRequestBytes > 0
                    ? request.MaxRequestBytes
                    : 65536,
                1,
                524288),
            MaxResponseBytes = Math.Clamp(
                request.MaxResponseBytes > 0
                    ? request.MaxResponseBytes
                    : 65536,
                1,
                524288),
            ResponseTimeoutMs = Math.Clamp(
                // Keep at least one millisecond of local headroom inside the maximum
                // transaction window instead of rounding the bounded value back up.
                request.ResponseTimeoutMs > 0
                    ? request.ResponseTimeoutMs
                    : timeoutMs,
                1,
                Math.Max(1, timeoutMs - 1))
        };
        // Flush has to run before buffer.ToArray, because the writer holds pending bytes until
        // flushed and is only disposed after the return value is taken.
        var buffer = new MemoryStream();
        using var writer = new Utf8JsonWriter(buffer);

        writer.WriteStartObject();
        // mode is written unconditionally; Mode defaults to an empty string, so a request with no
        // mode set still sends the key with an empty value.
        writer.WriteString("mode", request.Mode);

        // A null service name is left out, while an empty string is still written.
        if (request.ServiceName is not null)
        {
            writer.WriteString("service_name", request.ServiceName);
        }

        // These checkpoint fields are written for every mode; for requests other than checkpoint
        // they carry the record defaults of empty strings, 0 and the default DateTimeOffset.
        writer.WriteString("relative_root_path", request.RelativeRootPath);
        writer.WriteNumber("gap_min_value", request.GapMinValue);
        writer.WriteString("gap_unit", request.GapUnit);
        // The round-trip "O" format keeps the UTC offset and seven fractional-second digits, and
        // the invariant culture keeps the text the same on every machine.
        writer.WriteString(
            "start_at_utc",
            request.StartAtUtc.ToString("O", CultureInfo.InvariantCulture));
        // After the clamp above, both byte limits always lie between 1 and 524288 and the timeout
        // between 1 and timeoutMs minus one, or exactly 1 when timeoutMs is 1.
        writer.WriteNumber("max_request_bytes", request.MaxRequestBytes);
        writer.WriteNumber("max_response_bytes", request.MaxResponseBytes);
        writer.WriteNumber("response_timeout_ms", request.ResponseTimeoutMs);

        // reported_at_utc appears only when a report time was supplied.
        if (request.ReportedAtUtc.HasValue)
        {
            writer.WriteString(
                "reported_at_utc",
                request.ReportedAtUtc.Value.ToString("O", CultureInfo.InvariantCulture));
        }

        // Only ControlWriteAsync sets a seal, so this key appears only in control_write requests
        // that pass one.
        if (request.LockSummarySeal is not null)
        {
            writer.WriteString("lock_summary_seal", request.LockSummarySeal);
        }

        // target_pid is tied to requested_path: it is written only alongside a non-null path, even
        // when the pid is 0.
        if (request.RequestedPath is not null)
        {
            writer.WriteString("requested_path", request.RequestedPath);
            writer.WriteNumber("target_pid", request.TargetPid);
        }

        // An empty list is skipped just like null, so the JSON has no empty array for
        // process_close_commands.
        if (request.ProcessCloseCommands is not null &&
            request.ProcessCloseCommands.Count > 0)
        {
            writer.WriteStartArray("process_close_commands");

            foreach (var command in request.ProcessCloseCommands)
            {
                writer.WriteStartObject();
                writer.WriteString("batch_id", command.BatchId);
                // Serial is a long sent as its invariant decimal text, so 42 goes out as "42".
                writer.WriteString(
                    "serial",
                    command.Serial.ToString(CultureInfo.InvariantCulture));
                writer.WriteString("package_name", command.PackageName);
                writer.WriteString(
                    "issued_at",
                    command.IssuedAt.ToString("O", CultureInfo.InvariantCulture));
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
        }

        if (request.ExecutableOverrideCandidates is not null &&
            request.ExecutableOverrideCandidates.Count > 0)
        {
            // Each candidate's user_id, abi_compatibility_code, candidate_version_code and
            // material go out as strings, and the two flags as JSON booleans.
            writer.WriteStartArray("executable_override_candidates");

            foreach (var candidate in request.ExecutableOverrideCandidates)
            {
                writer.WriteStartObject();
                writer.WriteString("package_name", candidate.PackageName);
                writer.WriteString(
                    "user_id",
                    candidate.UserId.ToString(CultureInfo.InvariantCulture));
                writer.WriteString("candidate_sha256", candidate.CandidateSha256);
                writer.WriteString(
                    "abi_compatibility_code",
                    candidate.AbiCompatibilityCode.ToString(
                        CultureInfo.InvariantCulture));
                writer.WriteString(
                    "permission_compatibility_gate",
                    candidate.PermissionCompatibilityGate);
                writer.WriteString("certificate_fingerprint", candidate.CertificateFingerprint);
                writer.WriteString(
                    "candidate_version_code",
                    candidate.CandidateVersionCode.ToString(CultureInfo.InvariantCulture));
                writer.WriteBoolean("candidate_debuggable", candidate.CandidateDebuggable);
                writer.WriteBoolean("candidate_adb_installable",
                    candidate.CandidateAdbInstallable);
                writer.WriteString(
                    "replacement_source",
                    candidate.ReplacementSource);
                writer.WriteString(
                    "material",
                    candidate.Material.ToString(CultureInfo.InvariantCulture));
                writer.WriteString(
                    "requested_at",
                    candidate.RequestedAt.ToString("O", CultureInfo.InvariantCulture));
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
        }

        if (request.CasptExecutables is not null &&
            request.CasptExecutables.Count > 0)
        {
            // These commands follow the same pattern: numbers as invariant strings, debuggable and
            // adb_installable as booleans, and requested_at in "O" format.
            writer.WriteStartArray("caspt_executables");

            foreach (var candidate in request.CasptExecutables)
            {
                writer.WriteStartObject();
                writer.WriteString("package_name", candidate.PackageName);
                writer.WriteString("user_id", candidate.UserId.ToString(
                    CultureInfo.InvariantCulture));
                writer.WriteString("application_id", candidate.ApplicationId);
                writer.WriteString(
                    "fingerprint",
                    candidate.Fingerprint.ToString(CultureInfo.InvariantCulture));
                writer.WriteString("version_code", candidate.VersionCode.ToString(
                    CultureInfo.InvariantCulture));
                writer.WriteString("sdk_band", candidate.SdkBand.ToString(
                    CultureInfo.InvariantCulture));
                writer.WriteString("abi", candidate.Abi.ToString(
                    CultureInfo.InvariantCulture));
                writer.WriteBoolean("debuggable", candidate.Debuggable);
                writer.WriteBoolean("adb_installable", candidate.AdbInstallable);
                writer.WriteString("security_state", candidate.SecurityState);
                writer.WriteString("requested_at", candidate.RequestedAt.ToString(
                    "O", CultureInfo.InvariantCulture));
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
        }

        // Single-string control fields appear only when non-null; an empty string is still sent.
        if (request.AcknowledgePathPolicyDiagnosticId is not null)
        {
            writer.WriteString("acknowledge_path_policy_diagnostic_id",
                request.AcknowledgePathPolicyDiagnosticId);
        }

        if (request.RequestVpnRecovery is not null)
        {
            writer.WriteString("request_vpn_recovery",
                request.RequestVpnRecovery);
        }

        if (request.GrantPathPermissions is not null &&
            request.GrantPathPermissions.Count > 0)
        {
            // Each grant carries the target package and user, path details, the identity to
            // execute as and the caller's identity. Nullable fields such as allowed_root,
            // system_root and attribution_source become JSON null when unset, because WriteString
            // writes the null literal for a null value.
            writer.WriteStartArray("grant_path_permissions");
            foreach (var command in request.GrantPathPermissions)
            {
                writer.WriteStartObject();
                writer.WriteString("package_name", command.PackageName);
                writer.WriteString("user_id", command.UserId.ToString(
                    CultureInfo.InvariantCulture));
                writer.WriteString("requested_path", command.RequestedPath);
                writer.WriteString("target_full_path", command.TargetFullPath);
                writer.WriteString("allowed_root", command.AllowedRoot);
                writer.WriteString("system_root", command.SystemRoot);
                writer.WriteString("execute_as_package_name",
                    command.ExecuteAsPackageName);
                writer.WriteString("execute_as_user_id", command.ExecuteAsUserId.ToString(
                    CultureInfo.InvariantCulture));
                writer.WriteString("execute_as_uid", command.ExecuteAsUid.ToString(
                    CultureInfo.InvariantCulture));
                writer.WriteBoolean("default_user_target", command.DefaultUserTarget);
                writer.WriteString("request_key", command.RequestKey);
                writer.WriteString("attribution_source", command.AttributionSource);
                writer.WriteString("caller_package_name", command.CallerPackageName);
                writer.WriteString("caller_user_id", command.CallerUserId.ToString(
                    CultureInfo.InvariantCulture));
                writer.WriteString("caller_uid", command.CallerUid.ToString(
                    CultureInfo.InvariantCulture));
                writer.WriteString("caller_pid", command.CallerPid.ToString(
                    CultureInfo.InvariantCulture));
                writer.WriteString("caller_binding_token", command.CallerBindingToken);
                writer.WriteString("caller_component_set", command.CallerComponentSet);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }

        if (request.ClearPerAppLimits is not null &&
            request.ClearPerAppLimits.Count > 0)
        {
            // Clear entries use the same command type as per_app_limits but send only
            // package_name, user_id, uid and quota_group_id.
            writer.WriteStartArray("clear_per_app_limits");
            foreach (var command in request.ClearPerAppLimits)
            {
                writer.WriteStartObject();
                writer.WriteString("package_name", command.PackageName);
                writer.WriteString("user_id", command.UserId.ToString(
                    CultureInfo.InvariantCulture));
                writer.WriteString("uid", command.Uid.ToString(CultureInfo.InvariantCulture));
                writer.WriteString("quota_group_id", command.QuotaGroupId);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }

        if (request.PerAppLimits is not null &&
            request.PerAppLimits.Count > 0)
        {
            // Each limit command mixes string-encoded ids and times (issued_seconds,
            // expires_seconds, user_id, uid) with plain JSON numbers for the sequence, gap,
            // thresholds and versions, and sends is_critical and foreground_lock as booleans.
            writer.WriteStartArray("per_app_limits");
            foreach (var command in request.PerAppLimits)
            {
                writer.WriteStartObject();
                writer.WriteString("command_id", command.CommandId);
                writer.WriteString("issued_seconds", command.IssuedSeconds.ToString(
                    CultureInfo.InvariantCulture));
                writer.WriteString("expires_seconds", command.ExpiresSeconds.ToString(
                    CultureInfo.InvariantCulture));
                writer.WriteString("package_name", command.PackageName);
                writer.WriteString("user_id", command.UserId.ToString(
                    CultureInfo.InvariantCulture));
                writer.WriteString("uid", command.Uid.ToString(CultureInfo.InvariantCulture));
                writer.WriteString("quota_group_id", command.QuotaGroupId);
                writer.WriteString("credential_hex", command.CredentialHex);
                writer.WriteNumber("sequence", command.Sequence);
                writer.WriteNumber("visible_focus_gap_ms", command.VisibleFocusGapMs);
                writer.WriteNumber("first_notification_threshold_percent",
                    command.FirstNotificationThresholdPercent);
                writer.WriteNumber("second_notification_threshold_percent",
                    command.SecondNotificationThresholdPercent);
                writer.WriteNumber("foreground_lock_threshold_percent",
                    command.ForegroundLockThresholdPercent);
                writer.WriteString("lease_token_hex", command.LeaseTokenHex);
                writer.WriteString("package_verifier_hex",
                    command.PackageVerifierHex);
                writer.WriteString("first_notification_mode", command.FirstNotificationMode);
                writer.WriteString("second_notification_mode",
                    command.SecondNotificationMode);
                writer.WriteNumber("backend_schema_version",
                    command.BackendSchemaVersion);
                writer.WriteNumber("envelope_version", command.EnvelopeVersion);
                writer.WriteNumber("freshness_epoch", command.FreshnessEpoch);
                writer.WriteBoolean("is_critical", command.IsCritical);
                writer.WriteBoolean("foreground_lock", command.ForegroundLock);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }

        writer.WriteEndObject();
        writer.Flush();
        // ToArray copies the finished object out of the stream, which holds only this request.
        return buffer.ToArray();
    }

    /// <summary>
    /// Builds the minimal wake request: mode "wake", fixed 65536 limits that need no clamp, and
    /// response_timeout_ms derived from timeoutMs. For example, 250 gives 249, 2 gives 1 and 1
    /// gives 1.
    /// </summary>
    private static byte[] CreateWakeRequestBytes(int timeoutMs)
    {
        var arrayBufferWriter = new ArrayBufferWriter<byte>();
        using var writer = new Utf8JsonWriter(arrayBufferWriter);

        writer.WriteStartObject();
        writer.WriteString("mode", "wake");
        writer.WriteNumber("max_request_bytes", 65536);
        writer.WriteNumber("max_response_bytes", 65536);
        writer.WriteNumber(
            "response_timeout_ms",
            Math.Clamp(timeoutMs, 1, Math.Max(1, timeoutMs - 1)));
        writer.WriteEndObject();

        writer.Flush();
        // WrittenSpan covers exactly the bytes written, and ToArray copies them out before the
        // writer is disposed.
        return arrayBufferWriter.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Same shape as the wake request, differing only in mode "silent"; WakeAsync picks it when
    /// silent is true.
    /// </summary>
    private static byte[] CreateSilentRequestBytes(int timeoutMs)
    {
        var arrayBufferWriter = new ArrayBufferWriter<byte>();
        using var writer = new Utf8JsonWriter(arrayBufferWriter);

        writer.WriteStartObject();
        writer.WriteString("mode", "silent");
        writer.WriteNumber("max_request_bytes", 65536);
        writer.WriteNumber("max_response_bytes", 65536);
        writer.WriteNumber(
            "response_timeout_ms",
            Math.Clamp(timeoutMs, 1, Math.Max(1, timeoutMs - 1)));
        writer.WriteEndObject();

        writer.Flush();
        return arrayBufferWriter.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Writes a CompanionPipeResponse as one UTF-8 JSON object, using the same snake_case keys as
    /// the JsonPropertyName attributes. Every list is always emitted, as [] when empty.
    /// service_name, service_status, device_lock_command, control_result and error appear only when
    /// non-null. Enum values are written as lower-cased member names with no separators, so
    /// PendingProcessDiscovery becomes "pendingprocessdiscovery".
    /// </summary>
    public static byte[] SerializeResponse(CompanionPipeResponse response)
    {
        var buffer = new MemoryStream();
        using var writer = new Utf8JsonWriter(buffer);

        writer.WriteStartObject();

        if (response.ServiceName is not null)
        {
            writer.WriteString("service_name", response.ServiceName);
        }

        if (response.ServiceStatus is not null)
        {
            writer.WriteString("service_status", response.ServiceStatus);
        }

        // generated_at_utc is always present, including for a NoResponse() value.
        writer.WriteString(
            "generated_at_utc",
            response.GeneratedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        writer.WriteStartArray("statuses");

        foreach (var status in response.Statuses)
        {
            writer.WriteStartObject();
            writer.WriteString("watched_app", status.WatchedApp);
            writer.WriteString(
                "gap_needed",
                status.GapNeeded.ToString("O", CultureInfo.InvariantCulture));
            writer.WriteString(
                "usage_available_at_utc",
                status.UsageAvailableAtUtc.ToString("O", CultureInfo.InvariantCulture));
            writer.WriteString("is_ready", status.IsReady.ToString());
            writer.WriteString("remaining_ms", status.RemainingMs.ToString());

            // detection_source and detection_status are skipped when null, empty or whitespace,
            // unlike most string fields here, which are written as given.
            if (!string.IsNullOrWhiteSpace(status.DetectionSource))
            {
                writer.WriteString("detection_source", status.DetectionSource);
            }

            if (!string.IsNullOrWhiteSpace(status.DetectionStatus))
            {
                writer.WriteString("detection_status", status.DetectionStatus);
            }
            writer.WriteEndObject();
        }

        writer.WriteEndArray();

        writer.WriteStartArray("notifications");

        foreach (var notification in response.Notifications)
        {
            writer.WriteStartObject();
            writer.WriteString("title", notification.Title);
            writer.WriteString("body", notification.Body);
            writer.WriteString("watched_app", notification.WatchedApp);
            writer.WriteString(
                "dispatched_at_utc",
                notification.DispatchedAtUtc.ToString("O", CultureInfo.InvariantCulture));
            writer.WriteEndObject();
        }

        writer.WriteEndArray();

        writer.WriteStartArray("watched_apps");

        foreach (var watchedApp in response.WatchedApps)
        {
            writer.WriteStartObject();
            writer.WriteString("watched_app", watchedApp.WatchedApp);
            // A null last-use time gives JSON null, because the null-conditional ToString yields
            // null and WriteString writes the null literal for it.
            writer.WriteString(
                "last_used_at_utc",
                watchedApp.LastUsedAtUtc?.ToString("O", CultureInfo.InvariantCulture));
            writer.WriteString("is_unknown", watchedApp.IsUnknown.ToString());
            writer.WriteString("is_distracting", watchedApp.IsDistracting.ToString());
            writer.WriteString(
                "usage_visibility",
                watchedApp.UsageVisibility.ToString().ToLowerInvariant());
            writer.WriteString(
                "visibility_status_code",
                watchedApp.VisibilityStatusCode.ToString(
                    CultureInfo.InvariantCulture));
            writer.WriteString(
                "classification_status",
                watchedApp.ClassificationStatus.ToString().ToLowerInvariant());
            writer.WriteString(
                "lifecycle_state",
                watchedApp.LifecycleState.ToString().ToLowerInvariant());
            writer.WriteString(
                "lifecycle_status_code",
                watchedApp.LifecycleStatusCode.ToString(
                    CultureInfo.InvariantCulture));
            writer.WriteString(
                "reconciliation_state",
                watchedApp.ReconciliationState.ToString().ToLowerInvariant());
            writer.WriteString(
                "reconciliation_status_code",
                watchedApp.ReconciliationStatusCode.ToString(
                    CultureInfo.InvariantCulture));
            writer.WriteString(
                "platform_state",
                watchedApp.PlatformState.ToString().ToLowerInvariant());
            writer.WriteString(
                "platform_status_code",
                watchedApp.PlatformStatusCode.ToString(
                    CultureInfo.InvariantCulture));
            writer.WriteString(
                "platform_next_poll_at_utc",
                watchedApp.PlatformNextPollAtUtc?.ToString("O", CultureInfo.InvariantCulture));
            writer.WriteString(
                "action",
                watchedApp.Action.ToString().ToLowerInvariant());
            writer.WriteString(
                "action_status_code",
                watchedApp.ActionStatusCode.ToString(
                    CultureInfo.InvariantCulture));
            writer.WriteString(
                "degradation_state",
                watchedApp.DegradationState.ToString().ToLowerInvariant());
            writer.WriteString(
                "degradation_status_code",
                watchedApp.DegradationStatusCode.ToString(
                    CultureInfo.InvariantCulture));
            writer.WriteString(
                "low_battery_advisory",
                watchedApp.LowBatteryAdvisory.ToString().ToLowerInvariant());
            // RemainingSeconds is converted from decimal to double and then formatted with the
            // invariant culture, so 12.5 goes out as "12.5"; null becomes JSON null.
            writer.WriteString(
                "remaining_seconds",
                watchedApp.RemainingSeconds == null ? null : ((double)watchedApp.RemainingSeconds).ToString(
                    CultureInfo.InvariantCulture));
            writer.WriteString(
                "limit_mode",
                watchedApp.LimitMode.ToString().ToLowerInvariant());
            writer.WriteEndObject();
        }

        writer.WriteEndArray();

        writer.WriteStartArray("path_permission_requests");

        foreach (var request in response.PathPermissionRequests)
        {
            writer.WriteStartObject();
            writer.WriteString("package_name", request.PackageName);
            writer.WriteString("user_id", request.UserId.ToString(
                CultureInfo.InvariantCulture));
            writer.WriteString("requested_path", request.RequestedPath);
            writer.WriteString("slot_identity", request.SlotIdentity);
            writer.WriteString("slot_resolved_path", request.SlotResolvedPath);
            writer.WriteString("target_full_path", request.TargetFullPath);
            writer.WriteString("allowed_root", request.AllowedRoot);
            writer.WriteString("system_root", request.SystemRoot);
            writer.WriteString("execute_as_package_name",
                request.ExecuteAsPackageName);
            writer.WriteString("execute_as_user_id", request.ExecuteAsUserId.ToString(
                CultureInfo.InvariantCulture));
            writer.WriteString("execute_as_uid", request.ExecuteAsUid.ToString(
                CultureInfo.InvariantCulture));
            writer.WriteBoolean("default_user_target", request.DefaultUserTarget);
            writer.WriteString("request_key", request.RequestKey);
            writer.WriteString("attribution_source", request.AttributionSource);
            writer.WriteString("caller_package_name", request.CallerPackageName);
            writer.WriteString("caller_user_id", request.CallerUserId.ToString(
                CultureInfo.InvariantCulture));
            writer.WriteString("caller_uid", request.CallerUid.ToString(
                CultureInfo.InvariantCulture));
            writer.WriteString("caller_pid", request.CallerPid.ToString(
                CultureInfo.InvariantCulture));
            writer.WriteString("caller_binding_token", request.CallerBindingToken);
            writer.WriteString("caller_component_set", request.CallerComponentSet);
            writer.WriteString("state", request.State);
            writer.WriteString(
                "generated_at_utc",
                request.GeneratedAtUtc.ToString("O", CultureInfo.InvariantCulture));
            writer.WriteEndObject();
        }

        writer.WriteEndArray();

        writer.WriteStartArray("unknown_app_candidates");

        foreach (var candidate in response.UnknownAppCandidates)
        {
            writer.WriteStartObject();
            writer.WriteString("slot_key", candidate.SlotKey);
            writer.WriteString("package_name", candidate.PackageName);
            writer.WriteString("app_label", candidate.AppLabel);
            writer.WriteString(
                "last_launched_at_utc",
                candidate.LastLaunchedAtUtc?.ToString(
                    "O",
                    CultureInfo.InvariantCulture));
            writer.WriteString("evidence_status", candidate.EvidenceStatus);
            writer.WriteString("state", candidate.State);
            writer.WriteString(
                "discovered_at_utc",
                candidate.DiscoveredAtUtc.ToString("O", CultureInfo.InvariantCulture));
            writer.WriteEndObject();
        }

        writer.WriteEndArray();

        writer.WriteStartArray("approved_apps");

        foreach (var approvedApp in response.ApprovedApps)
        {
            writer.WriteStartObject();
            writer.WriteString("slot_key", approvedApp.SlotKey);
            writer.WriteString("package_name", approvedApp.PackageName);
            writer.WriteString("app_label", approvedApp.AppLabel);
            writer.WriteString("category", approvedApp.Category);
            writer.WriteString(
                "approved_at_utc",
                approvedApp.ApprovedAtUtc.ToString("O", CultureInfo.InvariantCulture));
            writer.WriteEndObject();
        }

        writer.WriteEndArray();

        writer.WriteStartArray("process_close_commands");

        foreach (var command in response.ProcessCloseCommands)
        {
            writer.WriteStartObject();
            writer.WriteString("batch_id", command.BatchId);
            writer.WriteString(
                "serial",
                command.Serial.ToString(CultureInfo.InvariantCulture));
            writer.WriteString("package_name", command.PackageName);
            writer.WriteString(
                "issued_at",
                command.IssuedAt.ToString("O", CultureInfo.InvariantCulture));
            writer.WriteEndObject();
        }

        writer.WriteEndArray();

        // The lock command object is left out entirely when absent, not written as null.
        if (response.DeviceLockCommand is not null)
        {
            writer.WriteStartObject("device_lock_command");
            writer.WriteString(
                "action",
                response.DeviceLockCommand.Action.ToString().ToLowerInvariant());
            writer.WriteString(
                "issued_at",
                response
                    .DeviceLockCommand
                    .IssuedAt
                    .ToString("O", CultureInfo.InvariantCulture));
            writer.WriteEndObject();
        }

        if (response.ControlResult is not null)
        {
            writer.WriteStartObject("control_result");
            writer.WriteString(
                "last_attempt_at",
                response.ControlResult.LastAttemptAt.ToString("O", CultureInfo.InvariantCulture));
            // The nullable success and failure times become JSON null when unset and "O" text
            // otherwise.
            writer.WriteString(
                "last_success_at",
                response.ControlResult.LastSuccessAt == null
                    ? null
                    : ((DateTimeOffset)response.ControlResult.LastSuccessAt).ToString(
                        "O",
                        CultureInfo.InvariantCulture));
            writer.WriteString(
                "last_failure_at",
                response.ControlResult.LastFailureAt == null
                    ? null
                    : ((DateTimeOffset)response.ControlResult.LastFailureAt).ToString(
                        "O",
                        CultureInfo.InvariantCulture));
            writer.WriteString(
                "acknowledged_lock_summary_seal",
                response.ControlResult.AcknowledgedLockSummarySeal);
            writer.WriteEndObject();
        }

        writer.WriteStartArray("web_verdicts");

        // Verdict, reason and explanation are lower-cased enum names, and generated_at_ms and
        // rule_version are invariant strings.
        foreach (var verdict in response.WebVerdicts)
        {
            writer.WriteStartObject();
            writer.WriteString("seal_hex", verdict.SealHex);
            writer.WriteString(
                "verdict",
                verdict.Verdict.ToString().ToLowerInvariant());
            writer.WriteString(
                "generated_at_ms",
                verdict.GeneratedAtMs.ToString(CultureInfo.InvariantCulture));
            writer.WriteString(
                "domain_hmac_hex",
                verdict.DomainHmacHex);
            writer.WriteString(
                "rule_version",
                verdict.RuleVersion.ToString(CultureInfo.InvariantCulture));
            writer.WriteString("category", verdict.Category);
            writer.WriteString(
                "safe_search_required",
                verdict.SafeSearchRequired.ToString().ToLowerInvariant());
            writer.WriteString(
                "reason",
                verdict.Reason.ToString().ToLowerInvariant());
            writer.WriteString(
                "explanation",
                verdict.Explanation.ToString().ToLowerInvariant());
            writer.WriteEndObject();
        }

        writer.WriteEndArray();

        writer.WriteStartArray("guidance_messages");

        foreach (var guidanceMessage in response.GuidanceMessages)
        {
            writer.WriteStartObject();
            writer.WriteString("message_id", guidanceMessage.MessageId.ToString(
                CultureInfo.InvariantCulture));
            writer.WriteString("level", guidanceMessage.Level.ToString().ToLowerInvariant());
            writer.WriteString("title", guidanceMessage.Title);
            writer.WriteString("body", guidanceMessage.Body);
            writer.WriteString(
                "recorded_at_utc",
                guidanceMessage.RecordedAtUtc.ToString("O", CultureInfo.InvariantCulture));
            writer.WriteEndObject();
        }

        writer.WriteEndArray();

        // error appears only when set; NoResponse() sets it to "no_response".
        if (response.Error is not null)
        {
            writer.WriteString("error", response.Error);
        }

        writer.WriteEndObject();
        // As in CreateRequestBytes, Flush has to come before ToArray so that no written bytes are
        // left in the writer.
        writer.Flush();

        return buffer.ToArray();
    }

    /// <summary>
    /// Parses reply bytes through the source-generated context, matching keys case-insensitively. A
    /// literal JSON null yields NoResponse() instead of null. Malformed JSON, or a value whose type
    /// does not fit its property, throws JsonException; the pipe methods here catch it, but direct
    /// callers must handle it themselves.
    /// </summary>
    public static CompanionPipeResponse DeserializeResponse(byte[] responseBytes) =>
        JsonSerializer.Deserialize(
            responseBytes,
            CompanionPipeJsonSerializerContext.Default.CompanionPipeResponse)
            ?? CompanionPipeResponse.NoResponse();
}
