/*
 * Checks two status rules without a database: how SpotReportTotals groups every AuditStatus value
 * and computes compliance, and which statuses ReportPublisher.ClipWindow gives a clip.
 */
using JaltaBex.Core.Entities;
using JaltaBex.Reporting;
using Xunit;

namespace JaltaBex.Tests.Reporting;

public class StatusRulesTests
{
    [Fact]
    public void Spot_totals_group_the_statuses_and_leave_the_inconclusive_out_of_compliance()
    {
        var totals = SpotReportTotals.Of(Enum.GetValues<AuditStatus>());

        // Parcial, abaixo do mínimo e fora do horário são irregulares; sem gravação e erro, inconclusivos.
        Assert.Equal(new SpotReportTotals(7, 1, 3, 1, 2), totals);
        // 1 aired out of the 5 conclusive statuses (1 + 3 + 1), so 1/5; the 2 inconclusive ones
        // stay out of the divisor.
        Assert.Equal(1 / 5d, totals.Compliance);
    }

    [Fact]
    public void Only_results_heard_on_air_get_a_clip()
    {
        var at = new DateTime(2026, 3, 10, 11, 0, 0, DateTimeKind.Utc);
        ScheduleItem Item(AuditStatus status) => new()
        {
            Spot = new Spot { DurationSeconds = 30 },
            Result = new AuditResult { Status = status, DetectedUtc = at },
        };

        // From 5 s before the detection to 5 s after the 30 s spot ends: 11:00:00 gives
        // 10:59:55–11:00:35.
        Assert.Equal((at.AddSeconds(-5), at.AddSeconds(35)), ReportPublisher.ClipWindow(Item(AuditStatus.Partial)));
        Assert.Null(ReportPublisher.ClipWindow(Item(AuditStatus.BelowMinimum)));
    }
}
