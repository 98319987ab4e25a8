/*
 * Drives one AlertTracker through timed snapshots of input 4 and checks which AlertAction, if any,
 * each Step returns. The Step helper fixes a 30-second no-signal tolerance and lets each test vary
 * the repeat interval, the monitored flag and the quiet flag. The outcome of each call depends on
 * state the tracker kept from earlier calls in the same test. xUnit builds a new instance for
 * every test, so no tracker is shared between tests.
 */
using JaltaBex.Core.Alerts;
using JaltaBex.Core.Entities;
using Xunit;

namespace JaltaBex.Tests.Core;

public class AlertTrackerTests
{
    static readonly DateTime T0 = new(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Down carries the problem start T0 and reason Stream, and Up carries no start time. The
    /// expected actions below report that same T0 as the alert's start.
    /// </summary>
    static readonly InputSnapshot Down = new(4, InputHealth.Problem, T0, AlertReason.Stream), Up = new(4, InputHealth.Healthy, null);
    readonly AlertTracker _tracker = new();

    /// <summary>
    /// The second argument counts seconds after T0, so Step(Down, 30) lands exactly on the
    /// tolerance.
    /// </summary>
    AlertAction? Step(InputSnapshot snap, int second, int repeatMinutes = 0, bool monitored = true, bool quiet = false) =>
        _tracker.Step(snap, T0.AddSeconds(second), new() { NoSignalToleranceSeconds = 30, RepeatMinutes = repeatMinutes }, monitored, quiet);

    [Fact]
    public void Input_down_past_its_tolerance_raises_one_alert_and_its_recovery_one_notice()
    {
        Assert.Null(Step(Down, 29));
        Assert.Equal(new AlertAction(4, AlertActionKind.Open, AlertReason.Stream, T0), Step(Down, 30));
        Assert.Null(Step(Down, 90));
        Assert.Null(Step(Up, 100));
        Assert.Null(Step(Up, 109));
        // Null at 109 and Recover at 110 show that the signal has to stay up for 10 s, from 100 to
        // 110, before recovery is reported. The action records 100 s as the moment the signal came
        // back.
        Assert.Equal(new AlertAction(4, AlertActionKind.Recover, AlertReason.Stream, T0, T0.AddSeconds(100), true, "Sinal voltou"), Step(Up, 110));
        Assert.Null(Step(Up, 200));
        Assert.False(_tracker.IsOpen(4));
    }

    [Fact]
    public void Signal_that_blinks_back_does_not_recover()
    {
        Step(Down, 30);
        Step(Up, 100);
        Step(Down, 105);
        // Once the signal drops at 105, the up at 112 is not a recovery, even though it is 12 s
        // after the first return at 100.
        Assert.Null(Step(Up, 112));
        Assert.True(_tracker.IsOpen(4));
    }

    [Fact]
    public void Quiet_period_holds_the_alert_and_silences_the_recovery()
    {
        // While quiet, an input that has been down for 60 s still produces no action.
        Assert.Null(Step(Down, 60, quiet: true));
        Step(Down, 61);
        Step(Up, 100, quiet: true);
        // A recovery reached during the quiet period is returned with SendSms false.
        Assert.False(Step(Up, 110, quiet: true)!.SendSms);
    }

    [Fact]
    public void Reminder_repeats_while_still_down()
    {
        Step(Down, 30, repeatMinutes: 5);
        Assert.Null(Step(Down, 329, repeatMinutes: 5));
        // With a 5-minute repeat, the reminder falls at 30 + 300 = 330 s, and not at 329.
        Assert.Equal(AlertActionKind.Remind, Step(Down, 330, repeatMinutes: 5)!.Kind);
    }

    [Fact]
    public void Stopping_the_watch_closes_the_alert_without_sms()
    {
        Step(Down, 30);
        // Switching monitoring off closes the alert. The end time is that step's time, and SendSms
        // is false.
        Assert.Equal(new AlertAction(4, AlertActionKind.Close, AlertReason.Stream, T0, T0.AddSeconds(40), false, "Alerta desligado"), Step(Down, 40, monitored: false));
        Assert.False(_tracker.IsOpen(4));
    }
}
