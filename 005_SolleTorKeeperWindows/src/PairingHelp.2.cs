using System.Net;

namespace SolleTor.Keeper.Windows;

// The shared pairing copy for the Windows Keeper: where an unpaired Keeper gets its six-digit
// pairing code, how the pairing step presents itself, and how a rejected code reads.
public static class PairingHelp
{
    // The web dashboard URL the Windows console links to.
    public static readonly Uri WebUri = new("https://www.solletor.com/dashboard");

    // The Google Play listing for the SolleTor Keeper Parent app.
    public static readonly Uri AppUri = new("https://play.google.com/store/apps/details?id=com.solletor.keeper.parent");

    /// <summary>
    /// The six digits must match what the backend issues. Change this text together with the input
    /// validation.
    /// </summary>
    public const string Prompt = "Type the 6-digit pairing code.";

    public const string SourcesLabel = "Get a code from:";

    public const string SourcesSeparator = "or";

    public const string WebLinkText = "Web site";

    public const string AppLinkText = "Android app";

    public const string WhyTitle = "Why pair this computer?";

    /// <summary>
    /// Shown only for a 401 from the claim. See ClaimFailureMessage.
    /// </summary>
    public const string RejectedCode =
        "That code didn't work. It may be mistyped, expired or already used. Get a new code from the web site or the Android app.";

    public static readonly IReadOnlyList<string> WhyPoints =
    [
        "SolleTor Keeper runs on your child's computer. It keeps the limits you set.",
        "You manage it from the SolleTor Android app or the web site, not from here.",
        "Pairing is a one-time step. It connects this computer to your app and web site."
    ];

    public static readonly Uri WhyLearnMoreUri = new("https://www.solletor.com/pairing");

    /// <summary>
    /// The visible text repeats WhyLearnMoreUri without its scheme; keep the two in step.
    /// </summary>
    public const string WhyLearnMoreText = "Learn more at solletor.com/pairing";

    // Maps a failure out of the pairing claim to the copy the Keeper shows. A rejected code
    // (401) gets the short, actionable message; any other failure keeps the genuine problem text so
    // it stays diagnosable.
    public static string ClaimFailureMessage(Exception exception) =>
        exception is RemoteApiException { StatusCode: HttpStatusCode.Unauthorized }
            ? RejectedCode
            : exception.Message;
}
