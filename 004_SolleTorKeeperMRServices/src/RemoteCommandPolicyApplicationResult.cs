/*
 * Carries the outcome of applying one remote command: a status word, an optional message, a
 * details dictionary and whether the policy changed. The private constructor means instances come
 * only from the four factories.
 */
namespace SolleTor.Keeper.MR.Services;

public sealed class RemoteCommandPolicyApplicationResult
{
    private RemoteCommandPolicyApplicationResult(
        string result,
        string? message,
        Dictionary<string, object?> details,
        bool policyChanged)
    {
        Result = result;
        Message = message;
        Details = details;
        PolicyChanged = policyChanged;
    }

    /// <summary>
    /// Holds one of the lowercase words applied, ignored, rejected or failed, set by the factory
    /// used.
    /// </summary>
    public string Result { get; }

    public string? Message { get; }

    public Dictionary<string, object?> Details { get; }

    public bool PolicyChanged { get; }

    /// <summary>
    /// Only this factory can report a changed policy, and it defaults to true; the ignored,
    /// rejected and failed factories always report false.
    /// </summary>
    public static RemoteCommandPolicyApplicationResult Applied(
        string message,
        Dictionary<string, object?> details,
        bool policyChanged = true) =>
        new("applied", message, details, policyChanged);

    public static RemoteCommandPolicyApplicationResult Ignored(
        string message,
        Dictionary<string, object?> details) =>
        new("ignored", message, details, false);

    public static RemoteCommandPolicyApplicationResult Rejected(
        string message,
        Dictionary<string, object?> details) =>
        new("rejected", message, details, false);

    public static RemoteCommandPolicyApplicationResult Failed(
        string message,
        Dictionary<string, object?> details) =>
        new("failed", message, details, false);
}
