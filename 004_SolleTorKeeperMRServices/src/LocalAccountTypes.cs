/*
 * String constants for local account reporting: upload statuses, the event that triggered a
 * report, and account kinds. The values are lower-case snake_case tokens grouped into three static
 * classes, so callers compare against named constants rather than literals.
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
