/*
 * Declares a store that reads the handoff lease, writes a parent handoff or setup pause with an
 * expiry, clears it and signals reload, plus a scheduler adding or removing a parent's task.
 */
using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using SolleTor.Keeper.Windows.Storage;

namespace SolleTor.Keeper.Windows;

public interface IKeeperSetupHandoffRegistryStore
{
    KeeperSetupHandoffLease Read();

    void WriteHandoff(KeeperParentHandoffState handoff, DateTimeOffset expiresAtUtc);

    void WriteSetupPause(DateTimeOffset expiresAtUtc);

    void Clear();

    void SignalRsReload();
}

public interface IKeeperSetupHandoffTaskScheduler
{
    void ScheduleForParent(string parentSid, string executablePath);

    void Remove();
}
