/*
 * Browser choices and a browser match, with None as the empty no-match value.
 */
namespace SolleTor.Keeper.Windows;

public sealed record ChildBrowserOption(
    string Id,
    string DisplayName);

public sealed record ChildBrowserMatch(
    string BrowserId,
    string DisplayName)
{
    public static ChildBrowserMatch None { get; } = new(string.Empty, string.Empty);
}
