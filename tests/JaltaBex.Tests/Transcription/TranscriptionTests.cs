/*
 * Exercises the transcription services against a migrated SQLite database, with a frozen clock and
 * a fake phrase transcriber registered by DbAsync. It covers on-demand transcription refusing when
 * the configured model is missing and the clip chosen for an item. It also covers the continuous
 * service's states and its queue of pending minutes across a restart, the filtering of phrases to
 * one minute, and automatic transcription of closed live reads. Each test builds its own database,
 * so settings and queues never leak between tests; the helpers at the end insert rows directly.
 */
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using JaltaBex.Matching;
using JaltaBex.Tests.Support;
using JaltaBex.Transcription;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace JaltaBex.Tests.Transcription;

public class TranscriptionTests
{
    /// <summary>
    /// All seeded times are relative to this instant, and Clock returns it, so "minutes ago" in the
    /// helpers matches the services' view of now.
    /// </summary>
    static readonly DateTime Now = new(2025, 5, 10, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>Relógio parado em <see cref="Now"/>.</summary>
    sealed class Clock : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// Fica no lugar do modelo do Whisper (que não é baixado aqui): pronto ou não, e cada chamada devolve uma
    /// frase "ouvida" no início do trecho; com <c>failFirst</c>, a primeira chamada falha como um erro do Whisper.
    /// </summary>
    sealed class FakeTranscriber(bool ready, bool failFirst = false) : IPhraseTranscriber
    {
        /// <summary>
        /// Counts every call, including the one that throws, because the increment happens before
        /// the failFirst check.
        /// </summary>
        public int Calls;
        public Task<bool> IsReadyAsync(CancellationToken ct = default) => Task.FromResult(ready);

        public Task<IReadOnlyList<TranscribedPhrase>> TranscribePhrasesAsync(float[] samples, CancellationToken ct = default)
        {
            // Calls++ == 0 holds only on the first call, so with failFirst only that call throws.
            if (Calls++ == 0 && failFirst) throw new Exception("falha do Whisper");
            // The phrase runs from 1 s to 3 s into the samples; the auto test expects it stored as
            // "[00:01] …".
            return Task.FromResult<IReadOnlyList<TranscribedPhrase>>(
                [new TranscribedPhrase(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), "Compre na Loja Central")]);
        }
    }

    /// <summary>Banco migrado com os serviços como App.BuildHost os registra; a linha de configuração já gravada.</summary>
    static async Task<TestDb> DbAsync(AppSettings settings, IPhraseTranscriber transcriber)
    {
        // The provider is built on the first Get, so every registration below must come before any
        // service is resolved.
        var t = await TestDb.CreateAsync();
        t.Services.AddLogging();
        t.Services.AddSingleton<TimeProvider>(new Clock());
        t.Services.AddSingleton<SettingsService>();
        t.Services.AddSingleton<ScheduleService>();
        t.Services.AddSingleton<RecordingWindowLoader>();
        t.Services.AddSingleton(transcriber);
        t.Services.AddSingleton<TranscriptionService>();
        t.Services.AddSingleton<ContinuousTranscriptionService>();
        t.Services.AddSingleton<AutoTranscriptionService>();
        // RecordingsRoot points at this test's own temp folder, which is deleted when the database
        // is disposed.
        settings.RecordingsRoot = t.Folder;
        await using var db = t.NewContext();
        // Stored as the only Settings row; tests later change it with ExecuteUpdateAsync over the
        // whole table.
        db.Settings.Add(settings);
        await db.SaveChangesAsync();
        return t;
    }

    [Fact]
    public async Task Missing_model_is_not_ready_and_on_demand_transcription_refuses()
    {
        // Nome de modelo sem arquivo na pasta de modelos: o estado de "modelo não baixado".
        await using var t = await DbAsync(new AppSettings { TranscriptionModel = "ausente" }, new FakeTranscriber(true));
        // Scheduled 30 minutes before Now, so its window is long closed.
        var item = await AddLiveReadAsync(t, Now.AddMinutes(-30));
        var service = t.Get<TranscriptionService>();

        // The fake transcriber says it is ready, yet the service is not, so readiness depends on
        // more than the transcriber.
        Assert.False(await service.IsReadyAsync());
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => service.TranscribeResultAsync(item));
        Assert.Contains("não foi baixado", ex.Message);
        await using var db = t.NewContext();
        // The refusal must leave the stored Transcript untouched (null).
        Assert.Null((await db.AuditResults.SingleAsync()).Transcript);
    }

    [Fact]
    public void Piece_is_the_detected_spot_else_the_strict_window()
    {
        // With no Result, the clip is AuditRules' strict window for a 30 s spot.
        var item = new ScheduleItem { ScheduledUtc = Now, ToleranceSeconds = 60, Spot = new Spot { DurationSeconds = 30 } };
        Assert.Equal(AuditRules.StrictWindow(item, 30), TranscriptionService.ClipFor(item));

        item.Result = new AuditResult { DetectedUtc = Now.AddSeconds(20) };
        // With a detection at Now+20 s, the clip runs for the spot's 30 s: Now+20 to Now+50.
        Assert.Equal((Now.AddSeconds(20), Now.AddSeconds(50)), TranscriptionService.ClipFor(item));
    }

    [Fact]
    public async Task Continuous_status_follows_settings_inputs_model_and_queue()
    {
        // Continuous is off by default and the transcriber is not ready; one service instance is
        // walked through each blocking state.
        await using var t = await DbAsync(new AppSettings(), new FakeTranscriber(false));
        var service = t.Get<ContinuousTranscriptionService>();

        // Returns false when no work was done.
        Assert.False(await service.RunOnceAsync(default));
        Assert.Equal(ContinuousState.Off, service.Status.State);

        await SetContinuousAsync(t, true);
        await service.RunOnceAsync(default);
        // The setting is on, but no input is marked for continuous transcription.
        Assert.Equal(ContinuousState.NoInputs, service.Status.State);

        await AddInputAsync(t);
        await service.RunOnceAsync(default);
        // One marked input now exists, but the transcriber is not ready; InputCount still reports
        // that input.
        Assert.Equal(ContinuousState.NoModel, service.Status.State);
        Assert.Equal(1, service.Status.InputCount);

        // Com o modelo pronto e nada pendente: em dia.
        await using var ready = await DbAsync(new AppSettings { ContinuousTranscription = true }, new FakeTranscriber(true));
        var readyService = ready.Get<ContinuousTranscriptionService>();
        await AddInputAsync(ready);
        await readyService.RunOnceAsync(default);
        // No Segment rows exist, so nothing is pending.
        Assert.Equal(ContinuousState.UpToDate, readyService.Status.State);

        // Ritmo de 20 s por minuto de áudio: 3 emissoras em tempo real; 3 marcadas não acompanham.
        var pace = new ContinuousStatus(ContinuousState.Working, 10, Now, 20, 2, null);
        // 60 s of audio per minute divided by 20 s of work per minute gives 3 inputs in real time.
        Assert.Equal(3, pace.EstimatedCapacity);
        // The expected numbers fit a net rate: 3 minutes transcribed per minute against 2 inputs
        // recording clears 1 minute of backlog per minute, so 10 pending minutes take 10 minutes.
        // With 3 inputs the net is zero and it never catches up.
        Assert.Equal((true, TimeSpan.FromMinutes(10)), pace.CatchUp());
        Assert.False((pace with { InputCount = 3 }).CatchUp().CatchesUp);
    }

    [Fact]
    public async Task Continuous_takes_pending_minutes_in_order_marks_them_done_and_resumes_after_restart()
    {
        await using var t = await DbAsync(new AppSettings { ContinuousTranscription = true }, new FakeTranscriber(true));
        var inputId = await AddInputAsync(t);
        var other = await AddInputAsync(t, continuous: false);
        // Três minutos assentados da entrada marcada (fora de ordem no banco) e um de entrada não marcada.
        var ids = new List<long>();
        // Inserted out of order (5, 7, 6 minutes ago), so the processing order cannot come from
        // insertion order; ids[1], 7 minutes ago, is the oldest.
        foreach (var minutesAgo in new[] { 5, 7, 6 })
            ids.Add(await AddSegmentAsync(t, inputId, Now.AddMinutes(-minutesAgo)));
        // Older than all the others, but its input is not marked, so it must never be taken.
        var unmarked = await AddSegmentAsync(t, other, Now.AddMinutes(-8));

        var first = t.Get<ContinuousTranscriptionService>();
        // One run handles one minute. The status reports 3 pending, oldest at Now−7 min, the queue
        // as found before that minute was marked Done.
        Assert.True(await first.RunOnceAsync(default));
        Assert.Equal(ContinuousState.Working, first.Status.State);
        Assert.Equal(3, first.Status.PendingMinutes);
        Assert.Equal(Now.AddMinutes(-7), first.Status.OldestPendingUtc);
        Assert.Equal([ids[1]], await DoneAsync(t));

        // Outra instância (o programa reaberto) segue a fila de onde parou.
        var restarted = ActivatorUtilities.CreateInstance<ContinuousTranscriptionService>(t.Provider);
        // Two runs take the two remaining minutes; the third finds nothing and returns false.
        Assert.True(await restarted.RunOnceAsync(default));
        Assert.True(await restarted.RunOnceAsync(default));
        Assert.False(await restarted.RunOnceAsync(default));
        Assert.Equal(ContinuousState.UpToDate, restarted.Status.State);
        // Both sides are sorted, so only the set of Done ids is compared, not their order.
        Assert.Equal(ids.Order(), (await DoneAsync(t)).Order());
        Assert.DoesNotContain(unmarked, await DoneAsync(t));
    }

    [Fact]
    public void Phrases_kept_are_those_starting_in_the_minute_cleaned_and_in_absolute_time()
    {
        // A one-minute segment of input 4 starting at Now; the phrase offsets below are measured
        // from windowStart.
        var minute = new Segment { AudioInputId = 4, StartUtc = Now, EndUtc = Now.AddMinutes(1) };
        var windowStart = Now - ContinuousTranscriptionService.Overlap;
        // The expected times imply Overlap is 5 s: the phrase at 6 s maps to Now+1. The phrase at
        // 1 s starts before the minute and the one at 66 s after it. The repeat at Now+4, the
        // music notes and "Obrigado por assistir" at Now+25 are dropped although they start inside
        // the minute. The kept phrase loses its "[Música]" tag.
        var kept = ContinuousTranscriptionService.KeepPhrasesOf(minute, windowStart,
        [
            new(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(4), "fim do minuto anterior"),
            new(TimeSpan.FromSeconds(6), TimeSpan.FromSeconds(9), "[Música] Promoção da semana"),
            new(TimeSpan.FromSeconds(9), TimeSpan.FromSeconds(10), "promoção da semana"),
            new(TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(22), "♪ ♪"),
            new(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(32), "Obrigado por assistir"),
            new(TimeSpan.FromSeconds(66), TimeSpan.FromSeconds(68), "começo do minuto seguinte"),
        ]);

        var phrase = Assert.Single(kept);
        Assert.Equal((4, Now.AddSeconds(1), Now.AddSeconds(4), "Promoção da semana"),
            (phrase.AudioInputId, phrase.StartUtc, phrase.EndUtc, phrase.Text));
    }

    [Fact]
    public async Task Auto_transcription_transcribes_closed_live_reads_only_when_on()
    {
        var transcriber = new FakeTranscriber(true);
        await using var t = await DbAsync(new AppSettings { AutoTranscribe = false }, transcriber);
        await AddLiveReadAsync(t, Now.AddMinutes(-30));
        var open = await AddLiveReadAsync(t, Now.AddSeconds(-30)); // janela ainda aberta
        var service = t.Get<AutoTranscriptionService>();

        // With AutoTranscribe off, a run transcribes nothing and never calls the transcriber.
        Assert.Equal(0, await service.RunOnceAsync(default));
        Assert.Equal(0, transcriber.Calls);

        await using (var db = t.NewContext())
            await db.Settings.ExecuteUpdateAsync(u => u.SetProperty(s => s.AutoTranscribe, true));
        // Only the read from 30 minutes ago is transcribed; the one from 30 s ago is skipped.
        Assert.Equal(1, await service.RunOnceAsync(default));

        await using var check = t.NewContext();
        // Ordered by ScheduleItemId, so results[0] is the closed read inserted first.
        var results = await check.AuditResults.OrderBy(r => r.ScheduleItemId).ToListAsync();
        // The fake phrase's 1 s start becomes the "[00:01]" prefix.
        Assert.Equal("[00:01] Compre na Loja Central", results[0].Transcript);
        Assert.NotNull(results[0].TranscribedUtc);
        Assert.Null(results[1].Transcript);
        Assert.Equal(open.Id, results[1].ScheduleItemId);
    }

    [Fact]
    public async Task Auto_transcription_sets_a_failing_item_aside_and_goes_on()
    {
        var transcriber = new FakeTranscriber(true, failFirst: true);
        await using var t = await DbAsync(new AppSettings { AutoTranscribe = true }, transcriber);
        await AddLiveReadAsync(t, Now.AddMinutes(-40));
        await AddLiveReadAsync(t, Now.AddMinutes(-30));
        var service = t.Get<AutoTranscriptionService>();

        // The first call throws, yet the run still transcribes the other item and returns 1.
        Assert.Equal(1, await service.RunOnceAsync(default));
        Assert.Equal(0, await service.RunOnceAsync(default));
        // The second run makes no call, so the failed item is set aside rather than retried.
        Assert.Equal(2, transcriber.Calls);
    }

    static async Task SetContinuousAsync(TestDb t, bool on)
    {
        await using var db = t.NewContext();
        // Updates every Settings row in place without loading it; DbAsync stores just one.
        await db.Settings.ExecuteUpdateAsync(u => u.SetProperty(s => s.ContinuousTranscription, on));
    }

    static async Task<int> AddInputAsync(TestDb t, bool continuous = true)
    {
        await using var db = t.NewContext();
        // A random six-character suffix keeps several inputs in one database distinct; FolderName
        // then copies Name.
        var input = new AudioInput { Name = "Rádio " + Guid.NewGuid().ToString("N")[..6], ContinuousTranscription = continuous };
        input.FolderName = input.Name;
        db.AudioInputs.Add(input);
        await db.SaveChangesAsync();
        return input.Id;
    }

    static async Task<long> AddSegmentAsync(TestDb t, int inputId, DateTime startUtc)
    {
        await using var db = t.NewContext();
        // One minute, Available, no file on disk and no hash. Its Transcription state is left at
        // the default, which the continuous tests show is taken as pending.
        var segment = new Segment
        {
            AudioInputId = inputId, StartUtc = startUtc, EndUtc = startUtc.AddMinutes(1),
            RelativePath = $"{inputId}/{startUtc:HHmm}.mp3", Status = SegmentStatus.Available,
        };
        db.Segments.Add(segment);
        await db.SaveChangesAsync();
        return segment.Id;
    }

    static async Task<List<long>> DoneAsync(TestDb t)
    {
        await using var db = t.NewContext();
        // Ids of the segments the continuous service has marked Done.
        return await db.Segments.Where(s => s.Transcription == SegmentTranscription.Done).Select(s => s.Id).ToListAsync();
    }

    /// <summary>Um testemunhal na grade, já auditado e sem transcrição.</summary>
    static async Task<ScheduleItem> AddLiveReadAsync(TestDb t, DateTime scheduledUtc)
    {
        // Each live read gets its own input, not marked for continuous transcription.
        var inputId = await AddInputAsync(t, continuous: false);
        await using var db = t.NewContext();
        var spot = new Spot
        {
            AudioInputId = inputId, Code = "T" + Guid.NewGuid().ToString("N")[..6], Name = "Loja Central",
            Kind = SpotKind.LiveRead, DurationSeconds = 30, Script = "Compre na Loja Central",
        };
        // The result starts as NotAired with no Transcript; the 60 s tolerance and 30 s duration
        // decide whether the read's window is still open.
        var item = new ScheduleItem
        {
            AudioInputId = inputId, Spot = spot, ScheduledUtc = scheduledUtc, ToleranceSeconds = 60,
            Result = new AuditResult { Status = AuditStatus.NotAired },
        };
        db.ScheduleItems.Add(item);
        await db.SaveChangesAsync();
        return item;
    }
}
