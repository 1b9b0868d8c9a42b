namespace SolleTor.Keeper.EM.Core;

/// <summary>
/// Copy for tracked apps whose quota mode is no_limit.
/// Every surface that shows such an app explains why it carries no
/// countdown, with the same words everywhere, so no surface contradicts
/// another.
/// </summary>
public static class NoLimitAppRowText
{
    /// <summary>
    /// In place of "0s remaining" — used in the tray menu.
    /// Says why there is no countdown instead of showing a bogus one.
    /// </summary>
    public const string Headline = "No limit";

    /// <summary>
    /// The row's second line. Carries the running state and identical phrasing
    /// for every no-limit app, with no remaining time — that lives in the
    /// row's headline.
    /// </summary>
    public static string Detail(bool running, string usedText) =>
        running
            ? $"Active now • Used {usedText} today"
            : $"Used {usedText} today";
}
