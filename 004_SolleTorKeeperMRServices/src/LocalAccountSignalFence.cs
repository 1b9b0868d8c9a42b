/*
 * Holds three groups of string constants for local-account reports: the outcome status of a
 * report, what triggered it, and the account type. Values are lowercase with underscores between
 * words, so any change alters the exact strings that consumers compare against.
 */
namespace SolleTor.Keeper.MR.Services;

public static class LocalAccountReportStatuses
{
    public const string Uploaded = "uploaded";
    public const string Skipped = "skipped";
    public const string Failed = "failed";
}

public static class LocalAccountReportTriggers
{
    public const string Startup = "startup";
    public const string Periodic = "periodic";
    public const string Command = "command";
    public const string SessionObserved = "session_observed";
}

public static class LocalAccountTypes
{
    public const string Local = "local";
    public const string MicrosoftAccount = "microsoft_account";
    public const string Entra = "entra";
    public const string Domain = "domain";
    public const string Unknown = "unknown";
}
