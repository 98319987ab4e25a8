using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace JaltaBex.Matching;

/// <summary>
/// Auditoria dos períodos indeterminados (<see cref="OpenSchedule"/>): em vez de conferir
/// horários marcados, varre as gravações do período (só a faixa do dia, quando há) atrás do spot.
/// Cada veiculação achada vira um horário de origem <see cref="ScheduleSource.Open"/> já com o
/// resultado; um dia encerrado com menos veiculações que o mínimo diário ganha um resultado
/// "abaixo do mínimo". O avanço fica em <see cref="OpenSchedule.ScannedUntilUtc"/>.
/// </summary>
public sealed class OpenScheduleScanner(
    OpenScheduleService opens,
    IDbContextFactory<AuditorDbContext> dbFactory,
    SettingsService settings,
    FingerprintService fingerprints,
    RecordingWindowLoader loader,
    ScheduleService schedule,
    ILogger<OpenScheduleScanner> log,
    TimeProvider? time = null) : BackgroundService
{
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(1);

    /// <summary>Trecho de gravação decodificado de cada vez.</summary>
    public static readonly TimeSpan Chunk = TimeSpan.FromMinutes(10);

    private readonly TimeProvider _time = time ?? TimeProvider.System;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            using var timer = new PeriodicTimer(Every, _time);
            do
            {
                try { await RunOnceAsync(stoppingToken); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { log.LogError(ex, "Falha na varredura dos períodos indeterminados"); }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    /// <summary>Uma passada por todos os períodos já começados. Devolve as veiculações achadas.</summary>
    public async Task<int> RunOnceAsync(CancellationToken ct = default)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        // Só o que já teve tempo de virar segmento no catálogo.
        var ready = now - AuditRules.SegmentSettleDelay;
        var s = await settings.GetAsync(ct);
        var found = 0;
        foreach (var period in await opens.GetStartedAsync(DateOnly.FromDateTime(now.ToLocalTime()), ct))
        {
            // Testemunhal não tem áudio de referência para procurar.
            if (period.Spot.IsLiveRead) continue;
            var spotSpan = TimeSpan.FromSeconds(period.Spot.DurationSeconds);
            // O trecho lido vai uma duração de spot além do varrido, então a varredura para uma duração antes do que assentou.
            var until = period.EndUtc < ready - spotSpan ? period.EndUtc : ready - spotSpan;
            var scanned = period.ScannedUntilUtc ?? period.StartUtc;
            if (scanned < until)
            {
                foreach (var (dayFrom, dayTo) in Ranges(period))
                {
                    var from = dayFrom > scanned ? dayFrom : scanned;
                    var to = dayTo < until ? dayTo : until;
                    for (var chunk = from; chunk < to; chunk += Chunk)
                    {
                        var chunkEnd = chunk + Chunk < to ? chunk + Chunk : to;
                        // O trecho termina uma duração de spot depois, para o spot que começa antes da emenda ser visto inteiro.
                        var window = await loader.LoadAsync(period.Spot.AudioInputId, chunk, chunkEnd + spotSpan,
                            s.RecordingsRoot, FingerprintService.SampleRate, ct);
                        found += await ScanWindowAsync(period, window, chunk, chunkEnd, ct);
                    }
                }
                period.ScannedUntilUtc = until;
            }
            period.MinimumCheckedDay = await CheckMinimumAsync(period, ct);
            await opens.SaveProgressAsync(period.Id, period.ScannedUntilUtc, period.MinimumCheckedDay, ct);
        }
        if (found > 0) schedule.NotifyChanged();
        return found;
    }

    /// <summary>
    /// Procura o spot do período num trecho decodificado e registra as veiculações que começam em
    /// [<paramref name="fromUtc"/>, <paramref name="toUtc"/>) e ainda não estavam registradas.
    /// </summary>
    public async Task<int> ScanWindowAsync(OpenSchedule period, RecordingWindow window, DateTime fromUtc, DateTime toUtc,
        CancellationToken ct = default)
    {
        var spot = period.Spot;
        var windowEnd = window.StartUtc + TimeSpan.FromSeconds((double)window.Samples.Length / window.SampleRate);
        if (window.RecordedFraction(window.StartUtc, windowEnd) == 0) return 0;

        var print = await fingerprints.GetSpotHashesAsync(spot, (await settings.GetAsync(ct)).SpotsRoot, ct);
        var recording = await Task.Run(() => AudioPrint.Compute(window.Samples), ct);
        var separation = Math.Max(1, (int)(spot.DurationSeconds / AudioPrint.FrameSeconds * 0.9));
        var matches = print.FindIn(recording, maxResults: int.MaxValue, minSeparationFrames: separation);

        var spotSpan = TimeSpan.FromSeconds(spot.DurationSeconds);
        var added = 0;
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        foreach (var m in matches.OrderBy(m => m.OffsetFrames))
        {
            if (m.Coverage < AuditRules.MinCoverage) continue;
            var at = window.StartUtc + TimeSpan.FromSeconds(m.OffsetSeconds);
            if (at < fromUtc || at >= toUtc) continue;
            if (period.HasWindow && !InWindow(period, at.ToLocalTime())) continue;
            var near = TimeSpan.FromSeconds(Math.Max(1, spot.DurationSeconds / 2));
            if (await db.ScheduleItems.AnyAsync(i => i.SpotId == spot.Id && i.Source == ScheduleSource.Open
                    && i.ScheduledUtc > at - near && i.ScheduledUtc < at + near, ct))
                continue;

            var status = m.Coverage < AuditRules.FullCoverage ? AuditStatus.Partial : AuditStatus.Aired;
            db.ScheduleItems.Add(new ScheduleItem
            {
                SpotId = spot.Id,
                AudioInputId = spot.AudioInputId,
                ScheduledUtc = at,
                ToleranceSeconds = 0,
                Source = ScheduleSource.Open,
                Result = new AuditResult
                {
                    Status = status,
                    DetectedUtc = at,
                    DetectedEndUtc = at + spotSpan,
                    OffsetSeconds = 0,
                    Coverage = Math.Round(m.Coverage, 3),
                    Confidence = Math.Round(m.Confidence, 3),
                    RecordedFraction = Math.Round(window.RecordedFraction(at, at + spotSpan), 3),
                    Message = status == AuditStatus.Aired
                        ? "Veiculação achada no período indeterminado."
                        : $"Veiculação parcial achada no período indeterminado ({m.Coverage:P0} do spot).",
                },
            });
            added++;
        }
        await db.SaveChangesAsync(ct);
        return added;
    }

    /// <summary>
    /// Confere o mínimo diário dos dias já varridos por inteiro e ainda não conferidos; devolve o
    /// último dia conferido.
    /// </summary>
    private async Task<DateOnly?> CheckMinimumAsync(OpenSchedule period, CancellationToken ct)
    {
        if (period.MinPerDay is not { } min || period.ScannedUntilUtc is not { } scanned) return period.MinimumCheckedDay;
        var checkedDay = period.MinimumCheckedDay;
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var day = period.FromDate;
        foreach (var (from, to) in Ranges(period))
        {
            var current = day;
            day = day.AddDays(1);
            if (checkedDay is { } c && current <= c) continue;
            if (to > scanned) break;
            var aired = await db.ScheduleItems.CountAsync(i => i.SpotId == period.SpotId && i.Source == ScheduleSource.Open
                && i.ScheduledUtc >= from && i.ScheduledUtc < to && i.Result != null && i.Result.Status == AuditStatus.Aired, ct);
            // Um só "abaixo do mínimo" por spot e dia, mesmo com períodos sobrepostos.
            if (aired < min && !await db.ScheduleItems.AnyAsync(i => i.SpotId == period.SpotId && i.Source == ScheduleSource.Open
                && i.ScheduledUtc >= Utc(current, TimeOnly.MinValue) && i.ScheduledUtc < Utc(current.AddDays(1), TimeOnly.MinValue)
                && i.Result != null && i.Result.Status == AuditStatus.BelowMinimum, ct))
            {
                db.ScheduleItems.Add(new ScheduleItem
                {
                    SpotId = period.SpotId,
                    AudioInputId = period.Spot.AudioInputId,
                    ScheduledUtc = from,
                    Source = ScheduleSource.Open,
                    Result = new AuditResult
                    {
                        Status = AuditStatus.BelowMinimum,
                        Message = $"{aired} veiculação(ões) em {current:dd/MM/yyyy}; o mínimo do período é {min} por dia.",
                    },
                });
                await db.SaveChangesAsync(ct);
            }
            checkedDay = current;
        }
        return checkedDay;
    }

    /// <summary>Os trechos do período, um por dia local: a faixa do dia, ou o dia inteiro sem faixa.</summary>
    public static IEnumerable<(DateTime FromUtc, DateTime ToUtc)> Ranges(OpenSchedule period)
    {
        for (var day = period.FromDate; day <= period.ToDate; day = day.AddDays(1))
        {
            if (period.WindowStart is { } start && period.WindowEnd is { } end)
                yield return (Utc(day, start), Utc(end <= start ? day.AddDays(1) : day, end));
            else
                yield return (Utc(day, TimeOnly.MinValue), Utc(day.AddDays(1), TimeOnly.MinValue));
        }
    }

    private static bool InWindow(OpenSchedule period, DateTime local)
    {
        var t = TimeOnly.FromDateTime(local);
        var (start, end) = (period.WindowStart!.Value, period.WindowEnd!.Value);
        return end <= start ? t >= start || t < end : t >= start && t < end;
    }

    private static DateTime Utc(DateOnly day, TimeOnly time) => day.ToDateTime(time, DateTimeKind.Local).ToUniversalTime();
}
