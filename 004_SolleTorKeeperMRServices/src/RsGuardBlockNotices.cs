using SolleTor.Monitor.Contracts;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Turns the RS guard's report of a stopped child process into a companion notice, at most one a
/// minute for the same child, rule and program, so a program relaunched in a loop does not flood
/// the child with notices.
/// </summary>
public sealed class RsGuardBlockNotices
{
    private static readonly TimeSpan Cooldown = TimeSpan.FromSeconds(60);

    private readonly Dictionary<string, DateTimeOffset> _lastNoticeByKey = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The request carries the guard's rule in Action, the program in AppName and the text to show
    /// in Message. Null while the same notice is cooling down.
    /// </summary>
    public CompanionNotification? TryCreate(CompanionPipeRequest request, DateTimeOffset nowUtc)
    {
        var userSid = request.UserSid.Trim();
        var key = $"{userSid}|{request.Action}|{request.AppName}|{request.ExecutablePath}";
        lock (_lastNoticeByKey)
        {
            if (_lastNoticeByKey.TryGetValue(key, out var last) && nowUtc - last < Cooldown)
            {
                return null;
            }

            _lastNoticeByKey[key] = nowUtc;
        }

        return new CompanionNotification
        {
            UserSid = userSid,
            Kind = "child_execution_blocked",
            AppName = request.AppName,
            TrackingKey = request.Action,
            ExecutablePath = request.ExecutablePath,
            Message = request.Message ?? string.Empty,
            CreatedAtUtc = nowUtc
        };
    }
}
