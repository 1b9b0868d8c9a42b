/*
 * Wraps a native policy engine in a shared library. The engine is created on first use and is
 * driven by UTF-8 JSON requests. Each public call takes one async mutex, sets up the engine if
 * needed (create it, report build info, restore the saved snapshot), then serializes and pins the
 * request, calls the native export and turns the returned buffer into a typed result or a
 * PolicyCoreException. Event, tick and import results can mark the engine state for saving; it is
 * written at once, or later on a shutdown-flush tick or an interval-gated usage-flush tick. Calls
 * slower than 500 ms in total are reported as diagnostics, and Dispose destroys the engine under
 * the same mutex.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolleTor.Keeper.MR.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

public sealed class PolicyCoreHost : IAsyncDisposable, IDisposable
{
  private const string LibraryName = "solletor_policy_core";
  /// <summary>
  /// Case-insensitive reads let the engine's JSON property names bind whatever their casing. Null
  /// properties are left out on write, so optional fields such as SequenceNumber or
  /// SubjectPlatformId are absent from the request rather than sent as null.
  /// </summary>
  private static readonly JsonSerializerOptions SerializerOptions = new()
  {
    PropertyNameCaseInsensitive = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
  };

  /// <summary>
  /// A single-slot semaphore. Every native call in this class, and every change to the handle and
  /// persist bookkeeping fields, happens while it is held.
  /// </summary>
  private readonly SemaphoreSlim _mutex = new(1, 1);
  private readonly JsonFilePolicyStore _policyStore;
  private readonly CoreSnapshotStore _snapshotStore;
  private readonly MonitorDiagnostics _diagnostics;
  private readonly MonitoringOptions _options;
  private readonly TimeSpan _coreSnapshotPersistInterval;
  private readonly ILogger<PolicyCoreHost> _logger;
  /// <summary>
  /// Stays zero until a create succeeds. It goes back to zero when initialization fails after
  /// creation, or on dispose.
  /// </summary>
  private IntPtr _handle;
  /// <summary>
  /// Makes sure the first policy load is reported even when the engine says the policy did not
  /// change.
  /// </summary>
  private bool _policyLoadDiagnosticEmitted;
  /// <summary>
  /// Set when a result asked for a persist that has not been written yet. Only a successful
  /// PersistSnapshotLockedAsync clears it.
  /// </summary>
  private bool _snapshotPersistDeferred;
  private bool _disposed;
  /// <summary>
  /// Starts at construction time, so the first interval-gated persist comes no sooner than one full
  /// interval after startup.
  /// </summary>
  private DateTimeOffset _lastSnapshotPersistUtc;

  public PolicyCoreHost(
    JsonFilePolicyStore policyStore,
    CoreSnapshotStore snapshotStore,
    MonitorDiagnostics diagnostics,
    IOptions<MonitoringOptions> options,
    ILogger<PolicyCoreHost> logger)
  {
    _policyStore = policyStore;
    _snapshotStore = snapshotStore;
    _diagnostics = diagnostics;
    _options = options.Value;
    // Negative settings clamp to zero. For example, -5 gives TimeSpan.Zero, which makes every
    // persist-eligible call write the snapshot at once.
    _coreSnapshotPersistInterval = TimeSpan.FromSeconds(Math.Max(0, _options.CoreSnapshotPersistIntervalSeconds));
    _lastSnapshotPersistUtc = DateTimeOffset.UtcNow;
    _logger = logger;
  }

  public async Task<LoadedPolicySet> LoadPoliciesAsync(string source, CancellationToken cancellationToken)
  {
    var loaded = await _policyStore.LoadResolvedAsync(cancellationToken);
    var request = new PolicyCorePolicyBundleRequest
    {
      DeviceId = loaded.Document.DeviceId,
      PolicyRevision = loaded.Document.PolicyRevision,
      PolicyUpdatedAt = loaded.Document.PolicyUpdatedAt,
      PolicyHash = loaded.Document.PolicyHash,
      ChildBindings = loaded.Document.ChildBindings,
      PolicyGroups = loaded.Document.PolicyGroups,
      DefaultPolicies = loaded.Document.DefaultPolicies,
      ChildPolicies = loaded.Document.ChildPolicies
    };

    // persistSnapshotOnSuccess is false, so replacing the policy never writes the snapshot or sets
    // the deferred flag. The source is appended to the label for slow-call diagnostics.
    var result = await InvokeWithRequestAsync(
      static (IntPtr handle, IntPtr requestPtr, nuint requestLen, out NativeBuffer response) => NativeMethods.ReplacePolicy(handle, requestPtr, requestLen, out response),
      request,
      Deserialize<PolicyCorePolicyReplaceResult>,
      cancellationToken,
      persistSnapshotOnSuccess: false,
      label: "replace_policy:" + source);

    // After the first report, policy_load is written only when the engine says the policy changed.
    if (result.PolicyChanged || !_policyLoadDiagnosticEmitted)
    {
      _policyLoadDiagnosticEmitted = true;
      await _diagnostics.WriteAsync(
        "policy_load",
        new
        {
          source,
          entryCount = loaded.Snapshot.PolicyEntryCount,
          appCount = loaded.Snapshot.MonitoredApps.Count,
          policyRevision = result.PolicyRevision,
          policyChanged = result.PolicyChanged
        },
        cancellationToken);
    }

    // Returns the set loaded from the store. The engine's result is used only for the diagnostic.
    return loaded;
  }

  public Task<PolicyCoreProcessingResult> SubmitEventAsync<TPayload>(
    string eventType,
    string source,
    DateTimeOffset occurredAtUtc,
    TPayload payload,
    CancellationToken cancellationToken,
    long? sequenceNumber = null) where TPayload : class
  {
    // Each submission gets a fresh 32-character hex id. The local offset is worked out for the
    // event's own instant, so it reflects the daylight-saving rule in force at that moment.
    var request = new PolicyCoreEventRequest<TPayload>
    {
      EventId = Guid.NewGuid().ToString("N"),
      EventType = eventType,
      Source = source,
      SequenceNumber = sequenceNumber,
      OccurredAtUtc = occurredAtUtc,
      LocalOffsetMinutes = GetLocalOffsetMinutes(occurredAtUtc),
      Payload = payload
    };

    // Goes through the persisting path, so a dirty result may write or defer the snapshot.
    return InvokeProcessingResultAsync(
      static (IntPtr handle, IntPtr requestPtr, nuint requestLen, out NativeBuffer response) => NativeMethods.SubmitEvent(handle, requestPtr, requestLen, out response),
      request,
      cancellationToken,
      "submit_event:" + eventType);
  }

  public Task<PolicyCoreProcessingResult> TickAsync(
    string tickReason,
    DateTimeOffset occurredAtUtc,
    CancellationToken cancellationToken)
  {
    // The tick reason also drives persistence: "usage_flush" and "shutdown_flush" are matched
    // case-insensitively in PersistSnapshotIfNeededLockedAsync.
    var request = new PolicyCoreTickRequest
    {
      OccurredAtUtc = occurredAtUtc,
      LocalOffsetMinutes = GetLocalOffsetMinutes(occurredAtUtc),
      TickReason = tickReason
    };

    return InvokeProcessingResultAsync(
      static (IntPtr handle, IntPtr requestPtr, nuint requestLen, out NativeBuffer response) => NativeMethods.Tick(handle, requestPtr, requestLen, out response),
      request,
      cancellationToken,
      "tick:" + tickReason);
  }

  public async Task<PolicyCoreStatusSnapshot> QueryStatusAsync(
    string? subjectPlatformId,
    DateTimeOffset occurredAtUtc,
    bool includeRuntimeIds,
    CancellationToken cancellationToken)
  {
    var request = new PolicyCoreStatusQueryRequest
    {
      OccurredAtUtc = occurredAtUtc,
      LocalOffsetMinutes = GetLocalOffsetMinutes(occurredAtUtc),
      SubjectPlatformId = subjectPlatformId,
      IncludeRuntimeIds = includeRuntimeIds
    };

    // A read-only query, so there is no persist step.
    return await InvokeWithRequestAsync(
      static (IntPtr handle, IntPtr requestPtr, nuint requestLen, out NativeBuffer response) => NativeMethods.QueryStatus(handle, requestPtr, requestLen, out response),
      request,
      Deserialize<PolicyCoreStatusSnapshot>,
      cancellationToken,
      persistSnapshotOnSuccess: false,
      label: "query_status");
  }

  /// <summary>
  /// Bypasses InvokeWithRequestAsync. There is no request body, no slow-call diagnostic and no
  /// persist, but the engine is still created on demand.
  /// </summary>
  public async Task<PolicyCoreSnapshotDocument?> GetSnapshotAsync(CancellationToken cancellationToken)
  {
    await _mutex.WaitAsync(cancellationToken);
    try
    {
      await EnsureInitializedLockedAsync(cancellationToken);
      var rawResult = NativeMethods.ExportSnapshot(_handle, out var snapshotBuffer);
      return ParseResponse(rawResult, snapshotBuffer, Deserialize<PolicyCoreSnapshotDocument>);
    }
    finally
    {
      _mutex.Release();
    }
  }

  /// <summary>
  /// ShouldPersistSnapshot treats import results as dirty, so an import sets the deferred flag.
  /// With a zero interval it is written at once; otherwise it waits for a flush tick.
  /// </summary>
  public async Task ReplaceSnapshotAsync(PolicyCoreSnapshotDocument snapshot, CancellationToken cancellationToken)
  {
    await InvokeWithRequestAsync(
      static (IntPtr handle, IntPtr requestPtr, nuint requestLen, out NativeBuffer response) => NativeMethods.ImportSnapshot(handle, requestPtr, requestLen, out response),
      snapshot,
      Deserialize<PolicyCoreSnapshotImportResult>,
      cancellationToken,
      persistSnapshotOnSuccess: true,
      label: "import_snapshot");
  }

  /// <summary>
  /// Blocks synchronously on the mutex until any running call finishes.
  /// </summary>
  public void Dispose()
  {
    GC.SuppressFinalize(this);
    DisposeHandle();
  }

  /// <summary>
  /// Runs the synchronous Dispose, so the returned task is already complete, but the caller may
  /// block while waiting for the mutex.
  /// </summary>
  public ValueTask DisposeAsync()
  {
    Dispose();
    return ValueTask.CompletedTask;
  }

  private async Task<PolicyCoreProcessingResult> InvokeProcessingResultAsync<TRequest>(
    NativeRequestDelegate nativeCall,
    TRequest request,
    CancellationToken cancellationToken,
    string label = "processing")
  {
    return await InvokeWithRequestAsync(
      nativeCall,
      request,
      Deserialize<PolicyCoreProcessingResult>,
      cancellationToken,
      persistSnapshotOnSuccess: true,
      label);
  }

  /// <summary>
  /// The shared pipeline: lock, initialize, serialize, pin, native call, parse, optional persist,
  /// unlock, then a slow-call check. A null request throws before the lock is taken.
  /// </summary>
  private async Task<TResult> InvokeWithRequestAsync<TRequest, TResult>(
    NativeRequestDelegate nativeCall,
    TRequest request,
    Func<byte[], TResult> parser,
    CancellationToken cancellationToken,
    bool persistSnapshotOnSuccess = false,
    string label = "invoke")
  {
    ArgumentNullException.ThrowIfNull(request);

    var waitStopwatch = Stopwatch.StartNew();
    // The wait sits outside the try, so a cancelled wait never releases a lock it did not take.
    await _mutex.WaitAsync(cancellationToken);
    waitStopwatch.Stop();
    // -1 marks a phase that did not run, either because an earlier step threw or because
    // persistence was skipped. The total clamps it to zero.
    long nativeMs = -1;
    long persistMs = -1;
    try
    {
      await EnsureInitializedLockedAsync(cancellationToken);
      var requestBytes = JsonSerializer.SerializeToUtf8Bytes(request, SerializerOptions);

      // Pinning stops the GC from moving the array while native code reads it. The pin is released
      // when the try block ends.
      using var pinnedBytes = new PinnedArray(requestBytes);
      var nativeStopwatch = Stopwatch.StartNew();
      var rawResult = nativeCall(
        _handle,
        pinnedBytes.Pointer,
        (nuint)requestBytes.Length,
        out var responseBuffer);
      // If the return code is nonzero, this throws after freeing the buffer, and nativeMs stays
      // -1.
      var result = ParseResponse(rawResult, responseBuffer, parser);
      nativeStopwatch.Stop();
      nativeMs = nativeStopwatch.ElapsedMilliseconds;
      // A call can still persist when its own result is clean. For example, a tick with
      // SnapshotDirty false after an earlier deferred import still enters the persist step, so a
      // flush tick can write it.
      var shouldPersistSnapshot = ShouldPersistSnapshot(result);
      if (persistSnapshotOnSuccess && (shouldPersistSnapshot || _snapshotPersistDeferred))
      {
        var persistStopwatch = Stopwatch.StartNew();
        await PersistSnapshotIfNeededLockedAsync(request, shouldPersistSnapshot, cancellationToken);
        persistStopwatch.Stop();
        persistMs = persistStopwatch.ElapsedMilliseconds;
      }

      return result;
    }
    finally
    {
      // The lock is released before the diagnostic write, so slow diagnostic I/O does not hold up
      // other callers.
      _mutex.Release();
      // Example: waitMs 100, nativeMs 450 and persistMs -1 give 100 + 450 + 0 = 550, which is over
      // 500, so the call is reported.
      var totalHeldMs = waitStopwatch.ElapsedMilliseconds + Math.Max(0, nativeMs) + Math.Max(0, persistMs);
      if (totalHeldMs > 500)
      {
        try
        {
          // CancellationToken.None lets the record be written even for a cancelled caller.
          // Swallowing errors keeps a diagnostics failure from replacing the call's own result or
          // exception.
          await _diagnostics.WriteAsync(
            "policy_core_invoke_slow",
            new { label, waitMs = waitStopwatch.ElapsedMilliseconds, nativeMs, persistMs },
            CancellationToken.None);
        }
        catch
        {
          // diagnostics are best-effort
        }
      }
    }
  }

  /// <summary>
  /// The caller must hold _mutex. The disposed check runs first, so a disposed host throws instead
  /// of creating a new engine.
  /// </summary>
  private async Task EnsureInitializedLockedAsync(CancellationToken cancellationToken)
  {
    ObjectDisposedException.ThrowIf(_disposed, this);
    if (_handle != IntPtr.Zero)
    {
      return;
    }

    // The device id comes from the machine name, not the policy document. Thresholds are filtered,
    // de-duplicated and sorted: null becomes empty, and [600, 0, 300, 600] becomes [300, 600]. The
    // lease is fixed at 300 seconds.
    var config = new PolicyCoreConfigRequest
    {
      DeviceId = Environment.MachineName,
      DayResetTimeLocal = _options.DayResetTimeLocal,
      WarningThresholdSeconds = (_options.WarningThresholdSeconds ?? Array.Empty<int>())
        .Where(value => value > 0)
        .Distinct()
        .Order()
        .ToArray(),
      LeaseDurationSeconds = 300
    };
    var configBytes = JsonSerializer.SerializeToUtf8Bytes(config, SerializerOptions);
    using var configHandle = new PinnedArray(configBytes);
    var createResult = NativeMethods.Create(
      configHandle.Pointer,
      (nuint)configBytes.Length,
      out var handle,
      out var responseBuffer);
    // The parsed result is discarded. The call only frees the buffer and throws on a nonzero
    // return code.
    ParseResponse(createResult, responseBuffer, Deserialize<PolicyCoreCreateResult>);

    if (handle == IntPtr.Zero)
    {
      throw new InvalidOperationException("Policy core returned a null handle.");
    }

    // The handle is stored before the build-info and snapshot steps. If either of them throws,
    // the engine is destroyed again, so the next call creates a new one and imports the snapshot.
    _handle = handle;
    string? snapshotJson;
    try
    {
      // Build info is reported once for each engine creation, including a re-creation after a
      // failed attempt.
      await EmitCoreBuildInfoAsync(cancellationToken);

      snapshotJson = await _snapshotStore.LoadAsync(cancellationToken);
    }
    catch
    {
      _handle = IntPtr.Zero;
      NativeMethods.Destroy(handle);
      throw;
    }

    // With no stored snapshot, the engine keeps the fresh state it was created with.
    if (string.IsNullOrWhiteSpace(snapshotJson))
    {
      return;
    }

    try
    {
      // Deserialized only to check that the text is valid. The original text is what gets sent to
      // the engine.
      var snapshot = JsonSerializer.Deserialize<PolicyCoreSnapshotDocument>(snapshotJson, SerializerOptions);
      if (snapshot is null)
      {
        return;
      }

      var snapshotBytes = Encoding.UTF8.GetBytes(snapshotJson);
      using var snapshotRequest = new PinnedArray(snapshotBytes);
      var importRawResult = NativeMethods.ImportSnapshot(
        _handle,
        snapshotRequest.Pointer,
        (nuint)snapshotBytes.Length,
        out var importBuffer);
      ParseResponse(importRawResult, importBuffer, Deserialize<PolicyCoreSnapshotImportResult>);
      _logger.LogInformation(
        "Restored policy core snapshot from {SnapshotFilePath}.",
        _snapshotStore.SnapshotFilePath);
    }
    catch (Exception ex) when (ex is JsonException or PolicyCoreException)
    {
      // A malformed file or an engine rejection is logged, and the newly created engine keeps
      // running with its fresh state.
      _logger.LogWarning(
        ex,
        "Skipping invalid policy core snapshot at {SnapshotFilePath}.",
        _snapshotStore.SnapshotFilePath);
    }
  }

  /// <summary>
  /// Always writes a core_build_info diagnostic. A missing library, a wrong image format or a
  /// missing export is recorded as a failure string instead of being thrown; any other exception
  /// propagates to the caller.
  /// </summary>
  private async Task EmitCoreBuildInfoAsync(CancellationToken cancellationToken)
  {
    string? buildInfoJson = null;
    string? buildInfoFailure = null;
    try
    {
      // The buffer is freed before the return code is checked, so it is released on failure too.
      var rawResult = NativeMethods.BuildInfo(out var responseBuffer);
      var responseBytes = ReadAndFreeBuffer(responseBuffer);
      if (rawResult == 0)
      {
        buildInfoJson = Encoding.UTF8.GetString(responseBytes);
      }
      else
      {
        buildInfoFailure = $"return_code:{rawResult}";
      }
    }
    catch (EntryPointNotFoundException)
    {
      // Older cores do not export build_info at all.
      buildInfoFailure = "export_missing_pre_dalretix638_core";
    }
    catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException)
    {
      // Records only the exception type name, for example "DllNotFoundException".
      buildInfoFailure = ex.GetType().Name;
    }

    object diagnosticValue;
    if (buildInfoJson is not null)
    {
      try
      {
        // Parsing into a JsonElement embeds the engine's build info in the diagnostic as
        // structured JSON rather than as a quoted string.
        diagnosticValue = new
        {
          parsed = true,
          buildInfo = JsonSerializer.Deserialize<JsonElement>(buildInfoJson)
        };
      }
      catch (JsonException)
      {
        diagnosticValue = new { parsed = false, failure = "unparseable_build_info" };
      }
    }
    else
    {
      diagnosticValue = new { parsed = false, failure = buildInfoFailure ?? "unknown" };
    }

    _logger.LogInformation("Policy core build info: {BuildInfo}", buildInfoJson ?? buildInfoFailure);
    await _diagnostics.WriteAsync("core_build_info", diagnosticValue, cancellationToken);
  }

  /// <summary>
  /// The caller must hold _mutex. The timestamp and deferred flag change only after the save
  /// succeeds, so a failed save leaves the persist pending for a later call.
  /// </summary>
  private async Task PersistSnapshotLockedAsync(string reason, CancellationToken cancellationToken)
  {
    var rawResult = NativeMethods.ExportSnapshot(_handle, out var snapshotBuffer);
    var snapshotBytes = ReadAndFreeBuffer(snapshotBuffer);
    if (rawResult != 0)
    {
      // The buffer has already been freed, and the error text is parsed from the copied bytes.
      throw ParseError(snapshotBytes, rawResult);
    }

    await _snapshotStore.SaveAsync(Encoding.UTF8.GetString(snapshotBytes), cancellationToken);
    _lastSnapshotPersistUtc = DateTimeOffset.UtcNow;
    _snapshotPersistDeferred = false;
    _logger.LogInformation(
      "Persisted policy core snapshot to {SnapshotFilePath} ({Bytes} bytes) for {Reason}.",
      _snapshotStore.SnapshotFilePath,
      snapshotBytes.Length,
      reason);
    await _diagnostics.WriteAsync(
      "core_snapshot_persisted",
      new
      {
        reason,
        path = _snapshotStore.SnapshotFilePath,
        bytes = snapshotBytes.Length
      },
      cancellationToken);
  }

  /// <summary>
  /// Copies and frees the native buffer before looking at the return code, so each response buffer
  /// is freed whether the call succeeded or not.
  /// </summary>
  private static TResult ParseResponse<TResult>(
    int returnCode,
    NativeBuffer responseBuffer,
    Func<byte[], TResult> parser)
  {
    var responseBytes = ReadAndFreeBuffer(responseBuffer);
    if (returnCode != 0)
    {
      throw ParseError(responseBytes, returnCode);
    }

    return parser(responseBytes);
  }

  /// <summary>
  /// An empty body gives a generic, non-retryable native_call_failed exception. A non-empty body
  /// that is not valid JSON makes the deserializer throw a JsonException instead.
  /// </summary>
  private static PolicyCoreException ParseError(byte[] responseBytes, int returnCode)
  {
    var error = responseBytes.Length == 0
      ? null
      : JsonSerializer.Deserialize<PolicyCoreError>(responseBytes, SerializerOptions);

    if (error is null)
    {
      return new PolicyCoreException(
        $"Policy core call failed with return code {returnCode}.",
        errorCode: "native_call_failed",
        retryable: false);
    }

    return new PolicyCoreException(
      error.Message,
      error.ErrorCode,
      error.Retryable);
  }

  /// <summary>
  /// A JSON null literal deserializes to null; it is turned into a JsonException, so callers get a
  /// value or an exception.
  /// </summary>
  private static TResult Deserialize<TResult>(byte[] responseBytes)
  {
    var result = JsonSerializer.Deserialize<TResult>(responseBytes, SerializerOptions);
    if (result is null)
    {
      throw new JsonException("Failed to deserialize " + typeof(TResult).Name + ".");
    }

    return result;
  }

  /// <summary>
  /// Returns an empty array for a null pointer or a zero length. FreeBuffer runs in every case,
  /// including when the checked cast throws OverflowException for buffers larger than int.MaxValue
  /// bytes.
  /// </summary>
  private static byte[] ReadAndFreeBuffer(NativeBuffer buffer)
  {
    try
    {
      if (buffer.Data == IntPtr.Zero || buffer.Length == 0)
      {
        return Array.Empty<byte>();
      }

      var bytes = new byte[checked((int)buffer.Length)];
      Marshal.Copy(buffer.Data, bytes, 0, bytes.Length);
      return bytes;
    }
    finally
    {
      NativeMethods.FreeBuffer(buffer);
    }
  }

  internal static int GetLocalOffsetMinutes(DateTimeOffset utcInstant)
  {
    // Uses the local zone's rule at that instant. Two hours ahead of UTC gives 120, zones west of
    // UTC give negative values, and the cast truncates any fractional minutes.
    return (int)TimeZoneInfo.Local.GetUtcOffset(utcInstant.UtcDateTime).TotalMinutes;
  }

  /// <summary>
  /// Only a processing result can report that nothing changed; every other result type counts as
  /// dirty.
  /// </summary>
  private static bool ShouldPersistSnapshot<TResult>(TResult result)
  {
    return result switch
    {
      PolicyCoreProcessingResult processingResult => processingResult.SnapshotDirty,
      PolicyCoreSnapshotImportResult => true,
      _ => true,
    };
  }

  /// <summary>
  /// The flag is set first, so a call that does not write leaves the persist pending. A zero
  /// interval writes on every call that gets here. A shutdown flush ignores the interval. A usage
  /// flush writes only once the interval has passed: with 60 s and a persist 45 s ago it waits, and
  /// at 61 s it writes.
  /// </summary>
  private async Task PersistSnapshotIfNeededLockedAsync<TRequest>(
    TRequest request,
    bool shouldPersistSnapshot,
    CancellationToken cancellationToken)
  {
    if (shouldPersistSnapshot)
    {
      _snapshotPersistDeferred = true;
    }

    if (_coreSnapshotPersistInterval <= TimeSpan.Zero)
    {
      await PersistSnapshotLockedAsync("immediate", cancellationToken);
      return;
    }

    if (IsShutdownFlush(request))
    {
      await PersistSnapshotLockedAsync("shutdown_flush", cancellationToken);
      return;
    }

    if (IsUsageFlush(request) && ShouldPersistRoutineSnapshotNow())
    {
      await PersistSnapshotLockedAsync("usage_flush_interval", cancellationToken);
    }
  }

  private bool ShouldPersistRoutineSnapshotNow()
  {
    // Compares wall-clock time, so a system clock change can shorten or stretch the wait.
    return DateTimeOffset.UtcNow - _lastSnapshotPersistUtc >= _coreSnapshotPersistInterval;
  }

  private static bool IsUsageFlush<TRequest>(TRequest request)
  {
    return request is PolicyCoreTickRequest tickRequest
      && tickRequest.TickReason.Equals("usage_flush", StringComparison.OrdinalIgnoreCase);
  }

  private static bool IsShutdownFlush<TRequest>(TRequest request)
  {
    return request is PolicyCoreTickRequest tickRequest
      && tickRequest.TickReason.Equals("shutdown_flush", StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Interlocked.Exchange makes Dispose idempotent: only one caller can see the non-zero handle and
  /// destroy it. It takes _mutex, so a running call finishes before the engine is destroyed, and
  /// later calls throw instead of creating a new engine.
  /// </summary>
  private void DisposeHandle()
  {
    _mutex.Wait();
    try
    {
      _disposed = true;
      var handle = Interlocked.Exchange(ref _handle, IntPtr.Zero);
      if (handle != IntPtr.Zero)
      {
        NativeMethods.Destroy(handle);
      }
    }
    finally
    {
      _mutex.Release();
    }
  }

  /// <summary>
  /// Pins a byte array for the life of the object. An empty array exposes a zero pointer, so the
  /// engine receives a null pointer with length 0.
  /// </summary>
  private sealed class PinnedArray : IDisposable
  {
    private readonly GCHandle _handle;

    public PinnedArray(byte[] bytes)
    {
      Bytes = bytes;
      _handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
    }

    public byte[] Bytes { get; }

    public IntPtr Pointer => Bytes.Length == 0 ? IntPtr.Zero : _handle.AddrOfPinnedObject();

    public void Dispose()
    {
      if (_handle.IsAllocated)
      {
        _handle.Free();
      }
    }
  }

  /// <summary>
  /// Default sequential layout: a data pointer followed by a length. Only native calls fill it, and
  /// it goes back through FreeBuffer.
  /// </summary>
  private readonly struct NativeBuffer
  {
    public readonly IntPtr Data;
    public readonly nuint Length;
  }

  /// <summary>
  /// Cdecl imports from the policy core library, loaded only from the assembly directory, the
  /// application directory or the system's safe directories. A return code of 0 means success; the
  /// code treats any other value as an error.
  /// </summary>
  private static class NativeMethods
  {
    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.ApplicationDirectory | DllImportSearchPath.SafeDirectories)]
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "solletor_core_create")]
    internal static extern int Create(
      IntPtr requestData,
      nuint requestLength,
      out IntPtr handle,
      out NativeBuffer responseBuffer);

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.ApplicationDirectory | DllImportSearchPath.SafeDirectories)]
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "solletor_core_destroy")]
    internal static extern int Destroy(IntPtr handle);

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.ApplicationDirectory | DllImportSearchPath.SafeDirectories)]
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "solletor_core_replace_policy")]
    internal static extern int ReplacePolicy(
      IntPtr handle,
      IntPtr requestData,
      nuint requestLength,
      out NativeBuffer responseBuffer);

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.ApplicationDirectory | DllImportSearchPath.SafeDirectories)]
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "solletor_core_submit_event")]
    internal static extern int SubmitEvent(
      IntPtr handle,
      IntPtr requestData,
      nuint requestLength,
      out NativeBuffer responseBuffer);

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.ApplicationDirectory | DllImportSearchPath.SafeDirectories)]
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "solletor_core_tick")]
    internal static extern int Tick(
      IntPtr handle,
      IntPtr requestData,
      nuint requestLength,
      out NativeBuffer responseBuffer);

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.ApplicationDirectory | DllImportSearchPath.SafeDirectories)]
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "solletor_core_export_snapshot")]
    internal static extern int ExportSnapshot(
      IntPtr handle,
      out NativeBuffer responseBuffer);

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.ApplicationDirectory | DllImportSearchPath.SafeDirectories)]
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "solletor_core_import_snapshot")]
    internal static extern int ImportSnapshot(
      IntPtr handle,
      IntPtr requestData,
      nuint requestLength,
      out NativeBuffer responseBuffer);

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.ApplicationDirectory | DllImportSearchPath.SafeDirectories)]
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "solletor_core_query_status")]
    internal static extern int QueryStatus(
      IntPtr handle,
      IntPtr requestData,
      nuint requestLength,
      out NativeBuffer responseBuffer);

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.ApplicationDirectory | DllImportSearchPath.SafeDirectories)]
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "solletor_core_build_info")]
    internal static extern int BuildInfo(out NativeBuffer responseBuffer);

    /// <summary>
    /// Every response buffer the library returns is released through ReadAndFreeBuffer, which calls
    /// this.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.ApplicationDirectory | DllImportSearchPath.SafeDirectories)]
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "solletor_core_free_buffer")]
    internal static extern void FreeBuffer(NativeBuffer buffer);
  }

  /// <summary>
  /// The shared signature of the exports that take a handle and a JSON request, so
  /// InvokeWithRequestAsync can call any of them.
  /// </summary>
  private delegate int NativeRequestDelegate(
    IntPtr handle,
    IntPtr requestData,
    nuint requestLength,
    out NativeBuffer responseBuffer);
}

/// <summary>
/// Carries the engine's error code and retryable flag. ParseError builds it from the engine's error
/// JSON, or from a native_call_failed fallback when the response body is empty.
/// </summary>
public sealed class PolicyCoreException : Exception
{
  public PolicyCoreException(string message, string errorCode, bool retryable)
    : base(message)
  {
    ErrorCode = errorCode;
    Retryable = retryable;
  }

  public string ErrorCode { get; }
  public bool Retryable { get; }
}
