/*
 * Checks AuditRules' time windows and check instants around a scheduled item, and the status it
 * chooses from a start offset, coverage and recorded fraction.
 */
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using Xunit;

namespace JaltaBex.Tests.Core;

public class AuditRulesTests
{
    [Fact]
    public void Windows_and_check_times_grow_from_the_scheduled_instant()
    {
        var at = new DateTime(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        var item = new ScheduleItem { ScheduledUtc = at, ToleranceSeconds = 60 };
        // With tolerance 60 and 30 as the second argument, the strict window runs from -60 to +90
        // s. The extended window adds 300 s on each side. The first check is at 165 s and the
        // final one at 465 s, each 75 s after the end of its window.
        Assert.Equal((at.AddSeconds(-60), at.AddSeconds(90)), AuditRules.StrictWindow(item, 30));
        Assert.Equal((at.AddSeconds(-360), at.AddSeconds(390)), AuditRules.ExtendedWindow(item, 30));
        Assert.Equal(at.AddSeconds(165), AuditRules.FirstCheckUtc(item, 30));
        Assert.Equal(at.AddSeconds(465), AuditRules.FinalCheckUtc(item, 30));
    }

    [Theory]
    [InlineData(null, null, 0.8, AuditStatus.NotAired)]
    [InlineData(null, null, 0.79, AuditStatus.NoRecording)]
    [InlineData(0.0, 0.19, 1.0, AuditStatus.NotAired)]
    [InlineData(0.0, 0.2, 1.0, AuditStatus.Partial)]
    [InlineData(-121.0, 0.95, 1.0, AuditStatus.OffSchedule)]
    [InlineData(120.0, 0.9, 1.0, AuditStatus.Aired)]
    public void Classify(double? offset, double? coverage, double recorded, AuditStatus expected) =>
        Assert.Equal(expected, AuditRules.Classify(offset, coverage, AuditRules.DefaultToleranceSeconds, recorded));
}
