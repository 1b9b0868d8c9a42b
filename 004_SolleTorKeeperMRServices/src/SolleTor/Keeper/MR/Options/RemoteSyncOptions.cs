using System.Text.Json.Serialization;

namespace SolleTor.Keeper.MR.Options;

/// <summary>
/// Bound from the "RemoteSync" section; sync is off unless Enabled is set.
/// </summary>
public sealed class RemoteSyncOptions
{
    public const string SectionName = "RemoteSync";

    public bool Enabled { get; set; }
    /// <summary>
    /// An empty default means no server is configured; callers must check it before building
    /// requests.
    /// </summary>
    public string BaseUrl { get; set; } = string.Empty;
    /// <summary>Dev fallback when vault and device-key file are absent. C# vault and devicekey.bin remain production.</summary>
    public string DeviceId { get; set; } = string.Empty;
    /// <summary>Dev fallback when vault and encrypted remote-sync-credentials.bin are absent.</summary>
    public string AccessToken { get; set; } = string.Empty;
    /// <summary>
    /// Polling cadences in seconds: policy and commands every minute, usage uploads every five
    /// minutes.
    /// </summary>
    public int PolicyPollIntervalSeconds { get; set; } = 60;
    public int CommandPollIntervalSeconds { get; set; } = 60;
    public int UsageUploadIntervalSeconds { get; set; } = 300;
    /// <summary>Periodic diagnostic heartbeat uploads while idle (independent of usage quota).</summary>
    public int IdleHeartbeatIntervalSeconds { get; set; } = 600;
    public int ObservationUploadIntervalSeconds { get; set; } = 300;
    /// <summary>
    /// Caps a single upload batch; anything beyond 200 waits for a later upload cycle.
    /// </summary>
    public int MaxObservationsPerUpload { get; set; } = 200;
    /// <summary>How often to enumerate local accounts and learn usernames/SIDs on this device.</summary>
    public int LocalAccountScanIntervalSeconds { get; set; } = 3600;
    /// <summary>Optional periodic resend of the full account snapshot even when unchanged; 0 disables refresh heartbeats.</summary>
    public int LocalAccountReportHeartbeatHours { get; set; } = 24;
    /// <summary>
    /// At most 50 pending commands are fetched per poll.
    /// </summary>
    public int CommandFetchLimit { get; set; } = 50;
    public int RequestTimeoutSeconds { get; set; } = 30;
    /// <summary>When true, HTTP 410 DEVICE_DELETED stops sync and removes local credentials/encrypted state.</summary>
    public bool SelfDeprovisionOnServerDeletion { get; set; } = true;
    /// <summary>One-time enrollment fields are read only from this local temp file and never logged.</summary>
    public string EnrollmentCode { get; set; } = string.Empty;
    /// <summary>
    /// These enrollment fields share the same one-time local-file source and no-logging rule as
    /// EnrollmentCode.
    /// </summary>
    public string EnrollmentAccountEmail { get; set; } = string.Empty;
    public string EnrollmentDeviceName { get; set; } = string.Empty;
    public string EnrollmentMachineName { get; set; } = string.Empty;
    public string EnrollmentPublicKeyPem { get; set; } = string.Empty;
    /// <summary>
    /// Child SIDs, nicknames and links appear to be parallel arrays matched by index, so their
    /// order and lengths should agree.
    /// </summary>
    public string[] EnrollmentChildWindowsSids { get; set; } = [];
    /// <summary>Display nicknames for first-parent configuration. Nicknames are account labels, not Windows identity.</summary>
    public string[] EnrollmentChildNicknames { get; set; } = [];
    /// <summary>Removal authorization links for each configured child nickname.</summary>
    public string[] EnrollmentChildLinks { get; set; } = [];
}
