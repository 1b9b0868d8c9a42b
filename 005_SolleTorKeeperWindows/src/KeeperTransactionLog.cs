using SolleTor.Keeper.Core;
using SolleTor.Keeper.Core.Http;
using SolleTor.Keeper.DeviceIdentity;

namespace SolleTor.Keeper.Windows;

// The shared transaction record for the Keeper: one JSONL log under ProgramData that the remote
// client writes its non-2xx API responses to.
public static class KeeperTransactionLog
{
    public const string FilePrefix = "keeper-transactions";

    public const string KindRemote = "remote";

    public static string DefaultDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SolleTor",
            "logs",
            "keeper");

    /// <summary>
    /// Writes to ProgramData\SolleTor\logs\keeper with the "keeper-transactions" file prefix.
    /// </summary>
    public static JsonlTransactionLog CreateDefault() =>
        new JsonlTransactionLog(FilePrefix, [DefaultDirectory], true, null);

    /// <summary>
    /// With no log given, each call builds its own default log. Pass one in to share a single log
    /// across clients.
    /// </summary>
    public static KeeperRemoteClient CreateRemoteClient(JsonlTransactionLog? log = null) =>
        new(new DeviceCredentialStore(), ApiVersionMismatch.JsonlSink(log ?? CreateDefault(), KindRemote));
}
