using JaltaBex.Core.Entities;
using JaltaBex.Matching;
using JaltaBex.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace JaltaBex.Tests.Matching;

public class SpotAndImportTests
{
    [Fact]
    public async Task Spot_from_wav_gets_its_fingerprint_kept_and_is_listed_changed_and_deleted()
    {
        await using var t = await MatchingSetup.CreateAsync();
        var input = await t.AddInputAsync();
        var wav = MatchingSetup.WriteWav(Path.Combine(t.Folder, "in", "oferta.wav"), MatchingSetup.Chords(1, 5));
        var spots = t.Get<SpotService>();

        var spot = await spots.CreateAsync(input.Id, "OF1", "Oferta", "Loja", wav);
        // About five seconds of audio, compared to one decimal place.
        Assert.Equal(5, spot.DurationSeconds, 1);
        var root = (await t.Get<JaltaBex.Data.SettingsService>().GetAsync()).SpotsRoot;
        Assert.True(File.Exists(Path.Combine(root, spot.FileName)));
        var print = await t.Get<FingerprintService>().GetSpotHashesAsync(spot, root);
        Assert.True(print.Count > 100);
        // The second call must return the same instance, so the fingerprint is kept and not
        // recomputed.
        Assert.Same(print, await t.Get<FingerprintService>().GetSpotHashesAsync(spot, root));

        await spots.UpdateAsync(spot.Id, input.Id, "OF1", "Oferta nova", "Loja", null);
        var listed = Assert.Single(await spots.GetAllAsync());
        Assert.Equal("Oferta nova", listed.Spot.Name);

        await spots.DeleteAsync(spot.Id);
        Assert.Empty(await spots.GetAllAsync());
        Assert.False(File.Exists(Path.Combine(root, spot.FileName)));
    }

    [Fact]
    public async Task Import_takes_spots_schedule_and_periods_or_nothing_with_the_reasons()
    {
        await using var t = await MatchingSetup.CreateAsync();
        var input = await t.AddInputAsync("Rádio Importa");
        var dir = Path.Combine(t.Folder, "Importar");
        MatchingSetup.WriteWav(Path.Combine(dir, "a1.wav"), MatchingSetup.Chords(2, 4));
        var json = Path.Combine(dir, "grade.json");
        // One time is repeated inside the file, so two schedule items are created.
        await File.WriteAllTextAsync(json, """
            { "input": "Rádio Importa",
              "spots": [ { "code": "A1", "name": "Oferta", "advertiser": "Loja", "file": "a1.wav" } ],
              "schedule": [ { "spot": "A1", "times": ["2030-06-01 10:00", "2030-06-01 14:30:00", "2030-06-01 10:00"] } ],
              "periods": [ { "spot": "A1", "from": "2030-06-02", "to": "2030-06-05", "windowStart": "06:00", "windowEnd": "10:00", "minPerDay": 2 } ] }
            """);

        var report = await t.Get<ImportService>().ImportAsync(json);

        Assert.True(report.Success, string.Join("; ", report.Errors));
        Assert.Equal((1, 0, 2, 1), (report.SpotsCreated, report.SpotsUpdated, report.ScheduleCreated, report.PeriodsCreated));
        await using (var db = t.NewContext())
        {
            var batch = await db.ImportBatches.SingleAsync();
            Assert.Equal("grade.json", batch.FileName);
            // The JSON gives no tolerance, so imported items get 120 seconds and are tied to their
            // batch.
            Assert.All(await db.ScheduleItems.ToListAsync(), i => Assert.Equal((ScheduleSource.Import, (int?)batch.Id, 120), (i.Source, i.ImportBatchId, i.ToleranceSeconds)));
        }

        // O mesmo arquivo de novo: horários e período repetidos ficam como estavam.
        var again = await t.Get<ImportService>().ImportAsync(json);
        // The rerun skips 3 times: the two already stored plus the in-file duplicate. The period
        // is not duplicated.
        Assert.Equal((0, 0, 3), (again.ScheduleCreated, again.PeriodsCreated, again.ScheduleSkipped));
        await using (var db = t.NewContext())
            Assert.Equal(1, await db.OpenSchedules.CountAsync());

        // O mesmo spot atualizado junto com um horário inválido e um spot sem arquivo: nada entra.
        await File.WriteAllTextAsync(json, """
            { "input": "Rádio Importa",
              "spots": [ { "code": "A1", "name": "Oferta 2", "advertiser": "Loja" }, { "code": "B2", "name": "Sem áudio" } ],
              "schedule": [ { "spot": "A1", "times": ["amanhã"] } ] }
            """);
        var refused = await t.Get<ImportService>().ImportAsync(json);

        Assert.False(refused.Success);
        Assert.Equal(2, refused.Errors.Count);
        // Spots are numbered from 1 in error messages.
        Assert.Contains(refused.Errors, e => e.StartsWith("Spot 2 (B2)"));
        Assert.Contains(refused.Errors, e => e.Contains("\"amanhã\" inválido"));
        await using var check = t.NewContext();
        // A rejected import leaves even the valid spot update unapplied.
        Assert.Equal("Oferta", (await check.Spots.SingleAsync()).Name);
    }
}
