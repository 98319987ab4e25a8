using JaltaBex.Audio;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Core.Integrity;
using JaltaBex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace JaltaBex.Matching;

/// <summary>
/// Guarda no banco cada segmento de áudio que os gravadores fecham (<see cref="SegmentQueue"/>):
/// com o SHA-256 do arquivo e o elo da corrente de integridade da entrada
/// (<see cref="Seal.Chain"/>, ligado ao último segmento selado dela).
/// </summary>
public sealed class SegmentPersistenceService(
    SegmentQueue queue,
    IDbContextFactory<AuditorDbContext> dbFactory,
    SettingsService settings,
    ILogger<SegmentPersistenceService> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await foreach (var segment in queue.Reader.ReadAllAsync(stoppingToken))
            {
                try { await SaveAsync(segment); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { log.LogError(ex, "Segmento não registrado: {Path}", segment.RelativePath); }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        // Ao parar: os segmentos que os gravadores fecharam ao parar ainda são selados e gravados.
        while (queue.Reader.TryRead(out var segment))
        {
            try { await SaveAsync(segment); }
            catch (Exception ex) { log.LogError(ex, "Segmento não registrado: {Path}", segment.RelativePath); }
        }
    }

    /// <summary>Sela e grava um segmento terminado.</summary>
    public async Task SaveAsync(Segment segment, CancellationToken ct = default)
    {
        var root = (await settings.GetAsync(ct)).RecordingsRoot;
        var file = Path.Combine(root, segment.RelativePath);
        if (File.Exists(file))
        {
            segment.SizeBytes = new FileInfo(file).Length;
            segment.Sha256 ??= await Task.Run(() => Seal.FileSha256(file), ct);
        }

        await using var db = await dbFactory.CreateDbContextAsync(ct);
        if (segment.Sha256 is not null)
        {
            // The link follows the verifier's order (StartUtc, then Id), so a segment that arrives
            // late is chained after the last sealed one, as IntegrityVerifier recomputes it.
            var previous = await db.Segments.AsNoTracking()
                .Where(s => s.AudioInputId == segment.AudioInputId && s.ChainHash != null)
                .OrderByDescending(s => s.StartUtc).ThenByDescending(s => s.Id)
                .Select(s => s.ChainHash).FirstOrDefaultAsync(ct);
            segment.ChainHash = Seal.Chain(previous, segment.AudioInputId, segment.StartUtc, segment.EndUtc,
                segment.RelativePath, segment.Sha256);
        }
        segment.Status = SegmentStatus.Available;
        segment.AudioInput = null;
        db.Segments.Add(segment);
        await db.SaveChangesAsync(ct);
    }
}

/// <summary>
/// Guarda no banco cada segmento de vídeo fechado (<see cref="VideoSegmentQueue"/>), com o
/// SHA-256 e a corrente própria do vídeo (<see cref="Seal.VideoChain"/>).
/// </summary>
public sealed class VideoSegmentPersistenceService(
    VideoSegmentQueue queue,
    IDbContextFactory<AuditorDbContext> dbFactory,
    SettingsService settings,
    ILogger<VideoSegmentPersistenceService> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await foreach (var segment in queue.Reader.ReadAllAsync(stoppingToken))
            {
                try { await SaveAsync(segment); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { log.LogError(ex, "Segmento de vídeo não registrado: {Path}", segment.RelativePath); }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        // Ao parar: os segmentos que os gravadores fecharam ao parar ainda são selados e gravados.
        while (queue.Reader.TryRead(out var segment))
        {
            try { await SaveAsync(segment); }
            catch (Exception ex) { log.LogError(ex, "Segmento de vídeo não registrado: {Path}", segment.RelativePath); }
        }
    }

    /// <summary>Sela e grava um segmento de vídeo terminado.</summary>
    public async Task SaveAsync(VideoSegment segment, CancellationToken ct = default)
    {
        var root = (await settings.GetAsync(ct)).RecordingsRoot;
        var file = Path.Combine(root, segment.RelativePath);
        if (File.Exists(file))
        {
            segment.SizeBytes = new FileInfo(file).Length;
            segment.Sha256 ??= await Task.Run(() => Seal.FileSha256(file), ct);
        }

        await using var db = await dbFactory.CreateDbContextAsync(ct);
        if (segment.Sha256 is not null)
        {
            var previous = await db.VideoSegments.AsNoTracking()
                .Where(s => s.AudioInputId == segment.AudioInputId && s.ChainHash != null)
                .OrderByDescending(s => s.StartUtc).ThenByDescending(s => s.Id)
                .Select(s => s.ChainHash).FirstOrDefaultAsync(ct);
            segment.ChainHash = Seal.VideoChain(previous, segment.AudioInputId, segment.StartUtc, segment.EndUtc,
                segment.RelativePath, segment.Sha256);
        }
        segment.Status = SegmentStatus.Available;
        segment.AudioInput = null;
        db.VideoSegments.Add(segment);
        await db.SaveChangesAsync(ct);
    }
}
