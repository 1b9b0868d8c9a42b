using System.Net;

namespace SolleTor.Keeper.Windows;

/// <summary>
/// The words, links, and points shown with the pairing code.
/// </summary>
/// <remarks>
/// <para>
/// This turns a pairing code into something a person can act on: where the code came from, what it
/// is for, and how it ends.
/// </para>
/// <para>
/// <c>Prompt</c> is the line above the box for typing the code.
/// </para>
/// This is kept separate from the screen and from any client so the words and the addresses can be
/// checked on their own, without opening a window or reaching a server.
/// </remarks>
public static class PairingHelp
{
    /// <summary>
    /// The line above the box for typing a pairing code.
    /// </summary>
    public const string Prompt = "Type the 6-digit pairing code.";

    /// <summary>
    /// The label above the listed sites that give out the code.
    /// </summary>
    public const string SourcesLabel = "Get a code from:";

    /// <summary>
    /// The word between the two sites, so the list reads as alternatives rather than a pair to copy.
    /// </summary>
    public const string SourcesSeparator = "or";

    /// <summary>
    /// The link text for the site that gives out the code, so it is tapable or clickable.
    /// </summary>
    public const string WebLinkText = "Web site";

    /// <summary>
    /// The link text for the Android app that gives out the code, so it is tapable or clickable.
    /// </summary>
    public const string AppLinkText = "Android app";

    /// <summary>
    /// The address the web site link opens.
    /// </summary>
    public static readonly Uri WebUri = new("https://www.solletor.com/dashboard");

    /// <summary>
    /// The address the Android app link opens.
    /// </summary>
    public static readonly Uri AppUri = new("https://play.google.com/store/apps/details?id=com.solletor.keeper.parent");

    /// <summary>
    /// The heading for the screen that explains what pairing is and why it is needed.
    /// </summary>
    public const string WhyTitle = "Why pair this computer?";

    /// <summary>
    /// The website address the pairing help screen points people to when they want to know more.
    /// </summary>
    public static readonly Uri WhyLearnMoreUri = new("https://www.solletor.com/pairing");

    /// <summary>
    /// The link text for that page, shown in place of its address.
    /// </summary>
    public const string WhyLearnMoreText = "Learn more at solletor.com/pairing";

    /// <summary>
    /// The plainer points behind that title and that link.
    /// </summary>
    public static readonly IReadOnlyList<string> WhyPoints =
    [
        "SolleTor Keeper runs on your child's computer. It keeps the limits you set.",
        "You manage it from the SolleTor Android app or the web site, not from here.",
        "Pairing is a one-time step. It connects this computer to your app and web site.",
    ];

    /// <summary>
    /// Shown when the pairing server turns down the code that was typed.
    /// </summary>
    public const string RejectedCode = "That code didn't work. It may be mistyped, expired or already used. Get a new code from the web site or the Android app.";

    /// <summary>
    /// Explains the small wait before the computer is told whether a person approved it.
    /// </summary>
    public const string WaitingTitle = "Waiting for your approval";

    /// <summary>
    /// Tells the person to approve on the site or the app where the code came from.
    /// </summary>
    public const string WaitingBody = "This PC entered a pairing code. Approve it on the web site or in the Android app where you got the code.";

    /// <summary>
    /// Shown once the wait limit is reached, because an approval may still be on the way.
    /// </summary>
    public const string StillWaiting = "Still waiting. Approve this PC where you got the code, then click Check again.";

    /// <summary>
    /// Shown when a person declines the computer that is waiting.
    /// </summary>
    public const string Declined = "This PC was declined. To pair it, get a new code from the web site or the Android app.";

    /// <summary>
    /// Shown when the code runs out before the computer is paired.
    /// </summary>
    public const string ClaimExpired = "That code expired. Get a new code from the web site or the Android app.";

    /// <summary>
    /// The control that checks again. Shown once the computer has stopped checking on its own, because an
    /// approval can land after the wait has run out.
    /// </summary>
    public const string CheckAgain = "Check again";

    /// <summary>
    /// The control that goes back to code entry so a different code can be typed.
    /// </summary>
    public const string UseAnotherCode = "Use a different code";

    /// <summary>
    /// Works out the words shown when a request to claim a code does not go through.
    /// </summary>
    /// <remarks>
    /// A code the pairing server does not accept comes back as 401, so that case is given the message
    /// the person needs to act on instead of a raw request error. Any other failure is shown as the
    /// server reported it.
    /// </remarks>
    public static string ClaimFailureMessage(Exception exception)
    {
        // Only a RemoteApiException carrying 401 gets the rejected-code text. A 401 wrapped in
        // another exception, or any other status, falls through to the raw message.
        if (exception is RemoteApiException { StatusCode: HttpStatusCode.Unauthorized })
        {
            return RejectedCode;
        }

        // Whatever the exception says reaches the person unchanged, so server and transport
        // wording becomes visible text.
        return exception.Message;
    }
}
