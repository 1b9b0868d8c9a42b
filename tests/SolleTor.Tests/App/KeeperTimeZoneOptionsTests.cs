using SolleTor.Keeper.App.Models;
using SolleTor.Keeper.App.Services;

namespace SolleTor.Tests.App;

public sealed class KeeperTimeZoneOptionsTests
{
    [Fact]
    public void Load_sorts_the_system_zones_by_offset_and_labels_each_with_its_offset_and_id()
    {
        var options = KeeperTimeZoneOptions.Load();
        var offsets = options.Select(option => TimeZoneInfo.FindSystemTimeZoneById(option.Id).BaseUtcOffset).ToList();

        Assert.Equal(TimeZoneInfo.GetSystemTimeZones().Count, options.Count);
        Assert.Equal(offsets.Order(), offsets);
        // A negative half-hour offset, such as Newfoundland's.
        var zone = TimeZoneInfo.GetSystemTimeZones().First(zone => zone.BaseUtcOffset == new TimeSpan(-3, -30, 0));
        Assert.Equal($"UTC-03:30 {zone.DisplayName} ({zone.Id})", KeeperTimeZoneOptions.FindById(options, zone.Id)!.DisplayName);
    }

    [Fact]
    public void Lookups_match_ids_ignoring_case_and_fall_back_for_unknown_or_blank_ids()
    {
        var options = new[] { new KeeperTimeZoneOption { Id = "Europe/Berlin", DisplayName = "Berlin" } };

        Assert.Equal("Berlin", KeeperTimeZoneOptions.GetDisplayName(options, "EUROPE/berlin"));
        Assert.Same(options[0], KeeperTimeZoneOptions.FindById(options, "europe/BERLIN"));
        Assert.Equal("Mars/Base", KeeperTimeZoneOptions.GetDisplayName(options, "Mars/Base"));
        Assert.Null(KeeperTimeZoneOptions.FindById(options, "Mars/Base"));
        Assert.Equal(string.Empty, KeeperTimeZoneOptions.GetDisplayName(options, " "));
        Assert.Null(KeeperTimeZoneOptions.FindById(options, " "));
    }
}
