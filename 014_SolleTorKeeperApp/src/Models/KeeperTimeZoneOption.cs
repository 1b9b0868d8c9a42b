/*
 * Pairs a time zone id with the text shown for it.
 */
namespace SolleTor.Keeper.App.Models;

public sealed class KeeperTimeZoneOption
{
    public string Id { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
}
