/*
 * Tests ScheduleService, which places a spot at chosen instants and keeps audit results that pin
 * those items in place. Also tests OpenScheduleService, which stores a spot's date range with
 * optional times and the progress of checking it. Both tests start from a fresh TestDb holding one
 * input and one spot, and every step works on that same database.
 */
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using JaltaBex.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace JaltaBex.Tests.Data;

public class ScheduleTests
{
    static readonly DateOnly Day = new(2026, 3, 10);

    [Fact]
    public async Task Schedule_items_are_added_listed_removed_and_results_kept()
    {
        await using var t = await TestDb.CreateAsync();
        t.Services.AddSingleton<ScheduleService>();
        var schedule = t.Get<ScheduleService>();
        var input = await t.AddInputAsync();
        var spot = await t.AddSpotAsync(input.Id);
        var changes = 0;
        // Changed is counted here, and the final check only asks for at least four raises across
        // the adds, the result save and the deletion.
        schedule.Changed += (_, _) => changes++;

        // at8 and at9 are local times. Items come back with ScheduledUtc, which the assertion
        // below turns back with ToLocalTime.
        var at8 = Day.ToDateTime(new TimeOnly(8, 0));
        var at9 = Day.ToDateTime(new TimeOnly(9, 0));
        // Horários repetidos na chamada contam uma vez só.
        Assert.Equal(new ScheduleAddResult(2, 0), await schedule.AddAsync(spot.Id, [at8, at9, at9], 30, ScheduleSource.Manual));
        // O mesmo spot no mesmo instante de novo: pulado.
        Assert.Equal(new ScheduleAddResult(0, 1), await schedule.AddAsync(spot.Id, [at8], 30, ScheduleSource.Manual));

        var items = await schedule.GetDayAsync(Day);
        Assert.Equal([at8, at9], items.Select(i => i.ScheduledUtc.ToLocalTime()));
        Assert.Equal(input.Id, items[0].AudioInputId);

        // O das 8h é auditado: o resultado fica e o horário não sai mais.
        await schedule.SaveResultAsync(new AuditResult { ScheduleItemId = items[0].Id, Status = AuditStatus.Aired });
        var results = await schedule.GetResultsAsync(ResultFilter.ForLocalDays(Day, Day, statuses: [AuditStatus.Aired]));
        Assert.Equal(items[0].Id, Assert.Single(results).Id);
        // Once a result exists, both deleting the item and resetting its result throw
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => schedule.DeleteAsync(items[0].Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => schedule.ResetResultAsync(items[0].Id));

        // Deleting the spot's day removes the unaudited 09:00 item and keeps the audited 08:00
        // one, which gives one deleted and one kept.
        Assert.Equal(new ScheduleDeleteResult(1, 1), await schedule.DeleteSpotDayAsync(spot.Id, Day));
        Assert.NotNull(Assert.Single(await schedule.GetDayAsync(Day)).Result);
        Assert.True(changes >= 4);

        // A value of 4000 in the argument that the other calls set to 30 is refused with
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => schedule.AddAsync(spot.Id, [at8], 4000, ScheduleSource.Manual));
    }

    [Fact]
    public async Task Open_schedules_are_added_found_by_period_and_deleted()
    {
        await using var t = await TestDb.CreateAsync();
        t.Services.AddSingleton<ScheduleService>();
        t.Services.AddSingleton<OpenScheduleService>();
        var open = t.Get<OpenScheduleService>();
        var input = await t.AddInputAsync();
        var spot = await t.AddSpotAsync(input.Id);

        // The range is seven days from Day, 07:00 to 09:00. StartUtc is the local 07:00 of the
        // first day converted to UTC.
        var p = await open.AddAsync(spot.Id, Day, Day.AddDays(6), new TimeOnly(7, 0), new TimeOnly(9, 0), 3);
        Assert.Equal(Day.ToDateTime(new TimeOnly(7, 0)).ToUniversalTime(), p.StartUtc);
        // Overlap works on whole days. A query starting on the range's last day matches and one
        // starting the day after does not. An input id other than the spot's filters the range
        // out.
        Assert.Single(await open.GetOverlappingAsync(Day.AddDays(6), Day.AddDays(8), input.Id));
        Assert.Empty(await open.GetOverlappingAsync(Day.AddDays(7), Day.AddDays(8)));
        Assert.Empty(await open.GetOverlappingAsync(Day, Day, input.Id + 1));

        // After progress is saved, GetStartedAsync returns the range with its minimum checked day
        // and with its Spot loaded, as the name check shows.
        await open.SaveProgressAsync(p.Id, Day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc), Day);
        var stored = Assert.Single(await open.GetStartedAsync(Day));
        Assert.Equal(Day, stored.MinimumCheckedDay);
        Assert.Equal("Spot S1", stored.Spot.Name);

        // A start time without an end time is refused, and so is an unknown spot id.
        await Assert.ThrowsAsync<ArgumentException>(() => open.AddAsync(spot.Id, Day, Day, new TimeOnly(7, 0), null, null));
        await Assert.ThrowsAsync<ArgumentException>(() => open.AddAsync(spot.Id + 99, Day, Day, null, null, null));

        await open.DeleteAsync(p.Id);
        Assert.Empty(await open.GetForSpotAsync(spot.Id));
    }
}
