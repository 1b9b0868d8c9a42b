using SolleTor.Keeper.EM.Core;
using SolleTor.Monitor.Contracts;
using static SolleTor.Keeper.EM.Core.AlertDeliveryDecision;

namespace SolleTor.Tests.EM;

public sealed class EmCoreRulesTests
{
    [Fact]
    public void A_warning_notification_and_a_pending_lock_are_last_chance_and_a_lock_now_is_not()
    {
        var warning = KeeperEmRuntime.BuildNotificationAlert(new CompanionNotification { Kind = "warning", AppName = "Game", RemainingSeconds = 90 });
        var pending = new KeeperEmAlert("device_lock", "t", "m", new CompanionDeviceLockCommand { RemainingSeconds = 60 });
        var lockNow = new KeeperEmAlert("device_lock", "t", "m", new CompanionDeviceLockCommand { RemainingSeconds = 60, ShouldLockNow = true });

        Assert.True(IsLastChanceWarning(warning));
        Assert.True(ShouldChime(pending));
        Assert.False(IsLastChanceWarning(lockNow));
    }

    [Fact]
    public void Only_a_fullscreen_game_switches_to_the_desktop_and_a_toast_not_raised_falls_back_to_the_popup()
    {
        Assert.True(ShouldSwitchToDesktop(ClassifySuppression(QunsRunningD3dFullScreen, "Enabled"), QunsRunningD3dFullScreen, true));
        Assert.False(ShouldSwitchToDesktop(ClassifySuppression(QunsBusy, "Enabled"), QunsBusy, true));

        var open = ClassifySuppression(QunsAcceptsNotifications, "Enabled");
        Assert.False(ShouldShowPopupFallback(open, "raised"));
        Assert.True(ShouldShowPopupFallback(open, NotRegisteredOutcome(null)));
        Assert.True(ShouldShowPopupFallback(ClassifySuppression(QunsAcceptsNotifications, "DisabledForUser"), "raised"));
    }

    [Fact]
    public void A_decision_clears_only_the_banner_of_its_own_request_and_a_banner_expires_with_its_day()
    {
        var denied = KeeperEmRuntime.BuildNotificationAlert(new CompanionNotification { Kind = TimeRequestActivity.DeniedKind, RequestId = "REQ-1" });

        Assert.Equal(("Not this time", "Your parent said no to more time."), (denied.Title, denied.Message));
        Assert.True(TimeRequestActivity.DecisionClearsStatus("req-1", denied.Notification!.RequestId));
        Assert.False(TimeRequestActivity.DecisionClearsStatus("req-2", denied.Notification.RequestId));
        Assert.False(TimeRequestActivity.DecisionClearsStatus("", ""));
        Assert.True(TimeRequestActivity.StatusExpired(new DateTime(2025, 3, 1, 23, 59, 0), new DateTime(2025, 3, 2, 0, 1, 0)));
    }

    [Theory]
    [InlineData("blocked_quota", 0, 3600, false)]
    [InlineData("Blocked", 10, 0, true)]
    [InlineData("idle", 0, 0, false)]
    [InlineData("temporary_unlock", 0, 0, true)]
    public void The_apps_card_hides_blocked_rows_without_usage_and_idle_rows_without_limit(string state, int used, int limit, bool shown)
    {
        Assert.Equal(shown, AppsCardRows.ShouldShow(new CompanionQuotaStatus { State = state, UsedSeconds = used, DailyLimitSeconds = limit }));
    }
}
