/*
 * Exercises RecordingPlan, which turns weekly slots into a status (recording now or not, plus the
 * instant of the next change), a weekly hour total and Portuguese summary text. The helpers build
 * whole-hour slots and evaluate them at an offset in hours from a fixed Monday midnight, so an
 * offset past 24 lands on Tuesday.
 */
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using Xunit;

namespace JaltaBex.Tests.Core;

public class RecordingPlanTests
{
    static RecordingSlot Slot(WeekDays days, int from, int to, int order = 0) =>
        new() { Days = days, Start = new(from, 0), End = new(to, 0), SortOrder = order };

    static readonly DateTime Monday = new(2024, 1, 1);

    /// <summary>
    /// The offset is in hours from Monday 00:00, so 25 means Tuesday 01:00.
    /// </summary>
    static RecordingStatus At(double hours, params RecordingSlot[] slots) =>
        RecordingPlan.Evaluate(RecordingMode.Slots, slots, Monday.AddHours(hours));

    [Fact]
    public void Slot_across_midnight_runs_into_the_next_day_and_touching_slots_merge()
    {
        // Monday 22:00–02:00 crosses midnight. At hour 25 it is recording until hour 26 (Tuesday
        // 02:00). A Tuesday 02:00–06:00 slot starts exactly where the first one ends, so the two
        // merge and the next change moves to hour 30.
        var night = Slot(WeekDays.Monday, 22, 2);
        Assert.Equal(new(false, Monday.AddHours(22)), At(21, night));
        Assert.Equal(new(true, Monday.AddHours(26)), At(25, night));
        Assert.Equal(new(true, Monday.AddHours(30)), At(25, night, Slot(WeekDays.Tuesday, 2, 6)));
    }

    [Fact]
    public void Slot_counts_only_on_its_days()
    {
        // At Monday 09:00 a weekend-only slot is not recording, and its next start is the coming
        // Saturday at 08:00. With no slots there is no next change, while Always mode records even
        // with an empty list.
        Assert.Equal(new(false, new DateTime(2024, 1, 6, 8, 0, 0)), At(9, Slot(WeekDays.Weekend, 8, 12)));
        Assert.Equal(new(false, null), At(9));
        Assert.Equal(new(true, null), RecordingPlan.Evaluate(RecordingMode.Always, [], Monday));
    }

    [Fact]
    public void Hours_per_week_count_sunday_spill_in_and_a_full_day_slot()
    {
        // A Sunday 22–02 slot counts 4 hours, because the two hours after midnight spill into
        // Monday. A slot whose start equals its end counts as a full 24 hours, so two weekend days
        // give 48.
        Assert.Equal(4, RecordingPlan.HoursPerWeek(RecordingMode.Slots, [Slot(WeekDays.Sunday, 22, 2)]));
        Assert.Equal(48, RecordingPlan.HoursPerWeek(RecordingMode.Slots, [Slot(WeekDays.Weekend, 6, 6)]));
    }

    [Theory]
    [InlineData(WeekDays.All, "Todos os dias")]
    [InlineData(WeekDays.All & ~WeekDays.Sunday, "Seg–Sáb")]
    [InlineData(WeekDays.Sunday | WeekDays.Wednesday, "Qua, Dom")]
    [InlineData(WeekDays.None, "Nenhum dia")]
    public void Describe_days(WeekDays days, string expected) => Assert.Equal(expected, RecordingPlan.DescribeDays(days));

    [Fact]
    public void Describe_lists_slots_by_sort_order()
    {
        Assert.Equal("Sem faixas: não grava", RecordingPlan.Describe(RecordingMode.Slots, []));
        Assert.Equal("Sáb e Dom 08:00–12:00 · Seg–Sex 22:00–02:00",
            RecordingPlan.Describe(RecordingMode.Slots, [Slot(WeekDays.Weekdays, 22, 2, 1), Slot(WeekDays.Weekend, 8, 12, 0)]));
    }

    [Theory]
    [InlineData(0, "hoje 09:00")]
    [InlineData(1, "amanhã 09:00")]
    [InlineData(2, "qua 09:00")]
    [InlineData(7, "08/01 09:00")]
    public void Describe_when(int days, string expected) =>
        Assert.Equal(expected, RecordingPlan.DescribeWhen(Monday.AddDays(days).AddHours(9), Monday.AddHours(23.99)));
}
