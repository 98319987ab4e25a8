/*
 * Runs the audit pipeline on synthetic chord audio. A spot is created from a WAV of seeded chords,
 * and recordings are built by pasting that same audio into a different chord background at chosen
 * seconds. The test then checks the status that AuditEngine, AuditSchedulerService,
 * OpenScheduleScanner and LiveReadAuditor store, and how FingerprintService matches under noise.
 * AddRecordedSpotAsync and AddItemAsync seed a spot and a schedule item for the other tests.
 */
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Matching;
using JaltaBex.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace JaltaBex.Tests.Matching;

public class AuditTests
{
    static async Task<(Spot Spot, float[] Audio)> AddRecordedSpotAsync(TestDb t, int inputId)
    {
        // Seed 7 for 6 seconds gives the same samples on every call, so the returned array is
        // exactly the audio the spot was created from.
        var audio = MatchingSetup.Chords(7, 6);
        var wav = MatchingSetup.WriteWav(Path.Combine(t.Folder, "in", "spot.wav"), audio);
        return (await t.Get<SpotService>().CreateAsync(inputId, "S1", "Spot", "Loja", wav), audio);
    }

    static async Task<ScheduleItem> AddItemAsync(TestDb t, Spot spot, DateTime scheduledUtc, int tolerance = 60, ScheduleSource source = ScheduleSource.Manual)
    {
        await using var db = t.NewContext();
        var item = new ScheduleItem { SpotId = spot.Id, AudioInputId = spot.AudioInputId, ScheduledUtc = scheduledUtc, ToleranceSeconds = tolerance, Source = source };
        db.ScheduleItems.Add(item);
        await db.SaveChangesAsync();
        // The spot is attached after SaveChanges, so the returned item carries it for the auditors
        // without another query.
        item.Spot = spot;
        return item;
    }

    [Fact]
    public async Task Engine_finds_the_spot_in_decoded_wav_and_stores_each_status()
    {
        await using var t = await MatchingSetup.CreateAsync();
        var input = await t.AddInputAsync();
        var (spot, audio) = await AddRecordedSpotAsync(t, input.Id);
        var engine = t.Get<AuditEngine>();
        var start = new DateTime(2030, 1, 1, 10, 0, 0, DateTimeKind.Utc);

        // A gravação passa por um WAV e pelo decodificador do projeto, como um arquivo gravado.
        var wav = MatchingSetup.WriteWav(Path.Combine(t.Folder, "rec.wav"), MatchingSetup.Recording(60, audio, 20.013));
        var recording = MatchingSetup.Window(JaltaBex.Audio.AudioDecoder.DecodeMono(wav, MatchingSetup.Rate), start);
        // This window is background only, with no spot pasted in.
        var empty = MatchingSetup.Window(MatchingSetup.Recording(60, audio), start);

        // The item is scheduled at +20 s and the spot is found at +20.013 s, an offset of about
        // 0.013 s inside the 60 s tolerance, so the status is Aired.
        var aired = await engine.AuditAsync(await AddItemAsync(t, spot, start.AddSeconds(20)), recording);
        // The item is scheduled at −130 s and the spot is found at +20.013 s, an offset of about
        // 150 s beyond the 60 s tolerance, so the status is OffSchedule.
        var late = await engine.AuditAsync(await AddItemAsync(t, spot, start.AddSeconds(-130)), recording);
        var absent = await engine.AuditAsync(await AddItemAsync(t, spot, start.AddSeconds(21)), empty);
        // Sem nenhum segmento gravado na janela.
        var none = await engine.AuditAsync(await AddItemAsync(t, spot, start.AddSeconds(22)), final: true);

        Assert.Equal(AuditStatus.Aired, aired.Status);
        Assert.InRange(aired.OffsetSeconds!.Value, -0.05, 0.08);
        Assert.True(aired.Coverage > AuditRules.FullCoverage);
        Assert.Equal(AuditStatus.OffSchedule, late.Status);
        Assert.InRange(late.OffsetSeconds!.Value, 150 - 0.05, 150 + 0.08);
        Assert.Equal(AuditStatus.NotAired, absent.Status);
        Assert.Equal(AuditStatus.NoRecording, none!.Status);
        await using var db = t.NewContext();
        // Each of the four audits stored one result row.
        Assert.Equal(4, await db.AuditResults.CountAsync());
    }

    [Fact]
    public void Print_finds_the_spot_under_noise_and_gain_at_its_offset_and_not_in_unrelated_audio()
    {
        var spot = MatchingSetup.Chords(7, 6);
        // A fixed seed keeps the noise the same on every run.
        var rnd = new Random(5);
        // Noisy adds uniform noise in ±0.2 to the array in place and returns that same array.
        float[] Noisy(float[] s) { for (var i = 0; i < s.Length; i++) s[i] += (float)((rnd.NextDouble() * 2 - 1) * 0.2); return s; }
        var recording = MatchingSetup.Chords(99, 60);
        // The spot overwrites the background at sample (int)(23.41 × Rate), scaled to 0.3 gain,
        // rather than being mixed into it.
        for (var i = 0; i < spot.Length; i++) recording[(int)(23.41 * MatchingSetup.Rate) + i] = spot[i] * 0.3f;
        var print = FingerprintService.Compute(spot);

        var found = Assert.Single(print.FindIn(FingerprintService.Compute(Noisy(recording))));
        // The offset is checked to within one fingerprint frame either way.
        Assert.InRange(found.OffsetSeconds, 23.41 - AudioPrint.FrameSeconds, 23.41 + AudioPrint.FrameSeconds);
        Assert.True(found.Coverage >= AuditRules.FullCoverage);
        // Background from another seed, with the same noise added, yields no match.
        Assert.Empty(print.FindIn(FingerprintService.Compute(Noisy(MatchingSetup.Chords(123, 60)))));
    }

    [Fact]
    public async Task Scheduler_audits_closed_windows_and_scanner_finds_open_airings()
    {
        await using var t = await MatchingSetup.CreateAsync();
        var input = await t.AddInputAsync();
        var (spot, audio) = await AddRecordedSpotAsync(t, input.Id);
        // This item's window closed an hour ago. The other item is an hour ahead, so one scheduler
        // run audits exactly one item.
        var closed = await AddItemAsync(t, spot, DateTime.UtcNow.AddHours(-1));
        await AddItemAsync(t, spot, DateTime.UtcNow.AddHours(1));

        Assert.Equal(1, await t.Get<AuditSchedulerService>().RunOnceAsync());
        await using (var db = t.NewContext())
            Assert.Equal((closed.Id, AuditStatus.NoRecording), await db.AuditResults.Select(r => ValueTuple.Create(r.ScheduleItemId, r.Status)).SingleAsync());

        // Período indeterminado de ontem, 10h às 11h, mínimo de 3 por dia.
        var yesterday = DateOnly.FromDateTime(DateTime.Now).AddDays(-1);
        var opens = t.Get<JaltaBex.Data.OpenScheduleService>();
        // One day, yesterday from 10:00 to 11:00 local time, with a minimum of 3 airings.
        await opens.AddAsync(spot.Id, yesterday, yesterday, new TimeOnly(10, 0), new TimeOnly(11, 0), 3);
        var period = (await opens.GetStartedAsync(DateOnly.FromDateTime(DateTime.Now))).Single();
        var start = period.StartUtc;
        var scanner = t.Get<OpenScheduleScanner>();

        // The spot is pasted at 10.5 s and 70.2 s into a 2-minute window, giving 2 airings found.
        var found = await scanner.ScanWindowAsync(period, MatchingSetup.Window(MatchingSetup.Recording(120, audio, 10.5, 70.2), start), start, start.AddMinutes(2));
        // The full run finishes the period with no recordings on disk and then checks the daily
        // minimum: 2 airings against a minimum of 3 adds one BelowMinimum item.
        await scanner.RunOnceAsync();

        Assert.Equal(2, found);
        await using var check = t.NewContext();
        var open = await check.ScheduleItems.Include(i => i.Result).Where(i => i.Source == ScheduleSource.Open).OrderBy(i => i.ScheduledUtc).ToListAsync();
        // Ordered by time, the BelowMinimum item comes before both airings.
        Assert.Equal([AuditStatus.BelowMinimum, AuditStatus.Aired, AuditStatus.Aired], open.Select(i => i.Result!.Status));
        Assert.InRange((open[2].ScheduledUtc - start).TotalSeconds, 70.15, 70.28);
        // After the run the period is marked scanned up to its end.
        Assert.Equal(period.EndUtc, (await check.OpenSchedules.SingleAsync()).ScannedUntilUtc);
    }

    [Fact]
    public async Task Overlapping_periods_of_one_spot_leave_one_below_minimum_item_per_day()
    {
        await using var t = await MatchingSetup.CreateAsync();
        var input = await t.AddInputAsync();
        var (spot, _) = await AddRecordedSpotAsync(t, input.Id);
        var yesterday = DateOnly.FromDateTime(DateTime.Now).AddDays(-1);
        var opens = t.Get<JaltaBex.Data.OpenScheduleService>();
        await opens.AddAsync(spot.Id, yesterday.AddDays(-1), yesterday, new TimeOnly(10, 0), new TimeOnly(11, 0), 3);
        await opens.AddAsync(spot.Id, yesterday.AddDays(-1), yesterday, new TimeOnly(10, 0), new TimeOnly(11, 0), 3);
        // The first two periods are identical and span two days, and the third overlaps yesterday
        // with a lower minimum, so three periods claim yesterday.
        await opens.AddAsync(spot.Id, yesterday, yesterday, new TimeOnly(10, 30), new TimeOnly(12, 0), 2);

        await t.Get<OpenScheduleScanner>().RunOnceAsync();

        await using var db = t.NewContext();
        var below = await db.ScheduleItems.Where(i => i.Result!.Status == AuditStatus.BelowMinimum).Select(i => i.ScheduledUtc).ToListAsync();
        // There is one BelowMinimum item per local day, not one per period, so two days give two
        // items.
        Assert.Equal([yesterday.AddDays(-1), yesterday], below.Select(u => DateOnly.FromDateTime(u.ToLocalTime())).Order());
        // Every period records yesterday as the last day whose minimum was checked.
        Assert.All(await db.OpenSchedules.ToListAsync(), o => Assert.Equal(yesterday, o.MinimumCheckedDay));
    }

    [Fact]
    public async Task Live_read_is_checked_against_transcript_phrases()
    {
        await using var t = await MatchingSetup.CreateAsync();
        var input = await t.AddInputAsync();
        // Live reads are checked against transcripts, so continuous transcription is turned on for
        // the input.
        await t.Get<JaltaBex.Data.InputService>().SetContinuousTranscriptionAsync(input.Id, true);
        var spot = await t.Get<SpotService>().SaveLiveReadAsync(null, input.Id, "T1", "Testemunhal", "Loja",
            "Loja Exemplo\ndez por cento | 10%", "", 30);
        var at = new DateTime(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        await using (var db = t.NewContext())
        {
            // A finished, transcribed segment covers ±1 hour around the instant, so the whole
            // window counts as recorded.
            db.Segments.Add(new Segment { AudioInputId = input.Id, StartUtc = at.AddHours(-1), EndUtc = at.AddHours(1), RelativePath = "x.mp3", Transcription = SegmentTranscription.Done });
            db.TranscriptSegments.Add(new TranscriptSegment { AudioInputId = input.Id, StartUtc = at.AddSeconds(5), EndUtc = at.AddSeconds(12), Text = "Na Loja Exemplo tudo com dez por cento de desconto" });
            db.TranscriptSegments.Add(new TranscriptSegment { AudioInputId = input.Id, StartUtc = at.AddMinutes(40), EndUtc = at.AddMinutes(40).AddSeconds(8), Text = "Loja Exemplo, 10% hoje" });
            await db.SaveChangesAsync();
        }
        var auditor = t.Get<LiveReadAuditor>();
        // These items are built in memory and never saved.
        ScheduleItem Item(DateTime when, int tolerance) => new() { SpotId = spot.Id, Spot = spot, AudioInputId = input.Id, ScheduledUtc = when, ToleranceSeconds = tolerance };

        // The reading at +5 s falls within the 60 s tolerance, so the status is Aired.
        Assert.Equal(AuditStatus.Aired, (await auditor.AuditAsync(Item(at, 60), final: true))!.Status);
        // The item is scheduled at +38 min and the reading is at +40 min, about 2 minutes away and
        // past the 60 s tolerance, so the status is OffSchedule.
        Assert.Equal(AuditStatus.OffSchedule, (await auditor.AuditAsync(Item(at.AddMinutes(38), 60), final: true))!.Status);
        // At +20 min neither reading counts for this item.
        Assert.Equal(AuditStatus.NotAired, (await auditor.AuditAsync(Item(at.AddMinutes(20), 60), final: true))!.Status);
    }
}
