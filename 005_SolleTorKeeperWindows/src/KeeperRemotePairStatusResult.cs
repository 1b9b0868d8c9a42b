namespace SolleTor.Keeper.Windows;

/// <summary>
/// The result of a Keeper-owned poll of a SolleTor Family Admin pairing attempt.
/// </summary>
public sealed class KeeperRemotePairStatusResult
{
    /// <summary>
    /// True when the status request returned a usable Family Admin response.
    /// </summary>
    public bool Succeeded { get; init; }

    /// <summary>
    /// The optional device identity returned by Family Admin after approval.
    /// </summary>
    public string? DeviceId { get; init; }

    /// <summary>
    /// The optional child account preselected by the approving parent.
    /// </summary>
    public string? ChildId { get; init; }

    /// <summary>
    /// Optional child display name returned by Family Admin for status views.
    /// </summary>
    public string? ChildName { get; init; }

    /// <summary>
    /// The pair status returned by Family Admin, such as pending or approved.
    /// </summary>
    public string Status { get; init; } = string.Empty;

    /// <summary>
    /// A child-friendly Family Admin status or failure message, when available.
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// True when Family Admin reports that the pending request was approved.
    /// </summary>
    public bool IsApproved => string.Equals(Status, "approved", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when Family Admin reports that the pending request has expired.
    /// </summary>
    public bool IsExpired => string.Equals(Status, "expired", StringComparison.OrdinalIgnoreCase);
}
