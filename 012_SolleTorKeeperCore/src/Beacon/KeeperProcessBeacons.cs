namespace SolleTor.Keeper.Core.Beacon;

/// <summary>
/// Event codes the background services send about themselves.
/// </summary>
public static class KeeperProcessBeacons
{
    /// <summary>"k-hb-e1-em1-se0": enrolled, then one flag per watched process.</summary>
    public static string Heartbeat(bool enrolled, params string[] flags) =>
        "k-hb-e" + (enrolled ? "1" : "0") + string.Concat(flags.Select(flag => "-" + flag));

    public static string Flag(string name, bool on) => KeeperBeacon.Field(name) + (on ? "1" : "0");
}
