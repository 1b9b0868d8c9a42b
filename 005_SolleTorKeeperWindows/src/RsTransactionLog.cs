/*
 * Names the rs transaction log's file prefix, event kinds and event names, and builds the default
 * JSONL log under ProgramData\SolleTor\logs\rs. The same log can receive API version mismatch
 * events through a sink tagged with the remote kind.
 */
using SolleTor.Keeper.Core;
using SolleTor.Keeper.Core.Http;

namespace SolleTor.Keeper.Windows;

public static class RsTransactionLog
{
    public const string FilePrefix = "rs-transactions";
    public const string KindGuard = "guard";
    public const string EventChildProcessBlocked = "child_process_blocked";
    /// <summary>Windows Service handed a blocked-child notice to the per-user Keeper pipe server.</summary>
    public const string EventChildNoticeHandoff = "child_notice_handoff";
    public const string KindRemote = "remote";

    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SolleTor",
        "logs",
        "rs");

    /// <summary>
    /// The log creates the directory if it is missing, and it has this single candidate location.
    /// </summary>
    public static JsonlTransactionLog CreateDefault() => new(
        filePrefix: FilePrefix,
        candidateDirectories: new[] { DefaultDirectory },
        createMissingDirectories: true);

    public static Func<ApiVersionMismatch, Task> ApiVersionMismatchSink(JsonlTransactionLog log) =>
        ApiVersionMismatch.JsonlSink(log, KindRemote);
}
