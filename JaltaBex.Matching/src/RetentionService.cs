using JaltaBex.Audio;
using JaltaBex.Core;
using JaltaBex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace JaltaBex.Matching;

/// <summary>O que uma passada da retenção fez.</summary>
public sealed record RetentionRun(int FoldersDeleted, int SegmentsExpired, int VideoSegmentsExpired);

/// <summary>
/// Retenção das gravações: apaga as pastas de dia além do prazo das Configurações (e o vídeo além
/// do prazo do vídeo) e marca os segmentos delas como expirados. As linhas ficam: são elos da
/// corrente de integridade, que continua verificável sem os arquivos.
/// </summary>
public sealed class RetentionService(
    IDbContextFactory<AuditorDbContext> dbFactory,
    SettingsService settings,
    ILogger<RetentionService> log,
    TimeProvider? time = null) : BackgroundService
{
    private static readonly TimeSpan Every = TimeSpan.FromHours(1);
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
                { log.LogError(ex, "Falha na retenção das gravações"); }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    public async Task<RetentionRun> RunOnceAsync(CancellationToken ct = default)
    {
        var s = await settings.GetAsync(ct);
        var today = DateOnly.FromDateTime(_time.GetLocalNow().DateTime);

        var folders = await Task.Run(() =>
            RetentionCleaner.DeleteExpiredDayFolders(s.RecordingsRoot, today, s.RetentionDays, log).Count
            + RetentionCleaner.DeleteExpiredVideoFolders(s.RecordingsRoot, today, s.VideoRetentionDays, log).Count, ct);

        // Os dias das pastas são dias locais: o corte vira o instante UTC da meia-noite local.
        var cutoff = RetentionPolicy.CutoffDate(today, s.RetentionDays)
            .ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime();
        var videoCutoff = VideoFormat.CutoffDate(today, s.VideoRetentionDays)
            .ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime();

        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var segments = await db.Segments
            .Where(x => x.Status == SegmentStatus.Available && x.StartUtc < cutoff)
            .ExecuteUpdateAsync(u => u.SetProperty(x => x.Status, SegmentStatus.Expired), ct);
        var videos = await db.VideoSegments
            .Where(x => x.Status == SegmentStatus.Available && x.StartUtc < videoCutoff)
            .ExecuteUpdateAsync(u => u.SetProperty(x => x.Status, SegmentStatus.Expired), ct);

        if (folders + segments + videos > 0)
            log.LogInformation("Retenção: {Folders} pasta(s) apagada(s), {Segments} segmento(s) de áudio e {Videos} de vídeo expirados",
                folders, segments, videos);
        return new RetentionRun(folders, segments, videos);
    }
}
