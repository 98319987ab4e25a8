/*
 * Tests Recurrence.Expand, which turns a date range, a set of weekdays and a list of times into
 * local DateTimes. It also tests ParseTimes, which reads those times from free text.
 */
using JaltaBex.Core;
using Xunit;

namespace JaltaBex.Tests.Core;

public class RecurrenceTests
{
    static readonly DateOnly Mon = new(2024, 1, 1);
    static readonly TimeOnly[] Noon = [new(12, 0)];

    [Fact]
    public void Expand_keeps_chosen_days_with_sorted_distinct_local_times()
    {
        // The range is one week from Monday with only Wednesday chosen. The repeated 18:00 is
        // dropped and the times come back sorted, which gives two instants.
        var got = Recurrence.Expand(Mon, Mon.AddDays(6), [DayOfWeek.Wednesday], [new(18, 0), new(7, 30), new(18, 0)]);
        Assert.Equal(new[] { new DateTime(2024, 1, 3, 7, 30, 0), new DateTime(2024, 1, 3, 18, 0, 0) }, got);
        Assert.Equal(DateTimeKind.Local, got[0].Kind);
    }

    [Fact]
    public void Expand_refuses_bad_rules_and_more_than_the_cap()
    {
        string Refusal(DateOnly to, DayOfWeek[] days, TimeOnly[] times) =>
            Assert.Throws<ArgumentException>(() => Recurrence.Expand(Mon, to, days, times)).Message;
        var all = Enum.GetValues<DayOfWeek>();
        Assert.Equal("A data final é anterior à inicial.", Refusal(Mon.AddDays(-1), all, Noon));
        Assert.Equal("Escolha pelo menos um dia da semana.", Refusal(Mon, [], Noon));
        Assert.Equal("Informe pelo menos um horário.", Refusal(Mon, all, []));
        // The cap is 5000 results. Monday to Monday+5000 is 5001 days at one time each, so it is
        // refused. Monday to Monday+4999 gives exactly 5000 and passes.
        Assert.Equal("A recorrência gera mais de 5000 horários. Reduza o período.", Refusal(Mon.AddDays(5000), all, Noon));
        Assert.Equal(5000, Recurrence.Expand(Mon, Mon.AddDays(4999), all, Noon).Count);
    }

    [Fact]
    public void ParseTimes_accepts_mixed_separators_and_rejects_a_non_time()
    {
        // Commas, semicolons, spaces and newlines all separate times, and one-digit hours and
        // seconds are accepted. Blank text gives an empty list. Any token that is not a time fails
        // the whole parse, with a message that quotes that token.
        Assert.Equal(new TimeOnly[] { new(6, 0), new(6, 30), new(7, 0, 15) }, Recurrence.ParseTimes("6:00, 06:30;\n07:00:15"));
        Assert.Empty(Recurrence.ParseTimes("  "));
        Assert.Equal("Horário inválido: \"7pm\". Use HH:mm ou HH:mm:ss.", Assert.Throws<FormatException>(() => Recurrence.ParseTimes("06:00 7pm")).Message);
    }
}
