using JaltaBex.Audio;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace JaltaBex.Matching;

/// <summary>
/// Carrega e decodifica a analysis-window [start,end) de um canal de entrada: une os
/// segmentos que intersectam a janela, posicionando-os no sample correto (gaps = silêncio),
/// e marca quais segundos existem de facto. Mono no rate pedido. Segmentos
/// ilegíveis são ignorados (o arquivo não é curado).
/// </summary>
public sealed class RecordingWindowLoader
{
    private readonly IDbContextFactory<AuditorDbContext> _dbFactory;
    private readonly ILogger<RecordingWindowLoader> _log;
    public RecordingWindowLoader(IDbContextFactory<AuditorDbContext> dbFactory, ILogger<RecordingWindowLoader> log)
    { _dbFactory = dbFactory; _log = log; }

    public async Task<RecordingWindow> LoadAsync(int inputId, DateTime startUtc, DateTime endUtc,
        string recordingsRoot, int sampleRate, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var segs = await db.Segments.AsNoTracking()
            .Where(s => s.AudioInputId == inputId && s.Status == SegmentStatus.Available
                        && s.StartUtc < endUtc && s.EndUtc > startUtc)
            .OrderBy(s => s.StartUtc).ToListAsync(ct);

        // The sample count truncates toward zero. For a 30.5 s window at 16000 Hz this gives
        // 488000 samples, while durSec rounds up to 31 seconds.
        var totalSamples = (int)((endUtc - startUtc).TotalSeconds * sampleRate);
        var samples = new float[totalSamples];
        var durSec = (int)Math.Ceiling((endUtc - startUtc).TotalSeconds);
        var recorded = new bool[durSec];

        foreach (var seg in segs)
        {
            ct.ThrowIfCancellationRequested();
            float[] chunk;
            try { chunk = await Task.Run(() => AudioDecoder.DecodeSegmentMono(Path.Combine(recordingsRoot, seg.RelativePath), sampleRate), ct); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            { _log.LogWarning(ex, "Segmento ilegível ignorado: {Path}", seg.RelativePath); continue; }
            // posição deste chunk no buffer da janela (start relativo ao início da janela)
            var offSamples = (long)Math.Round((seg.StartUtc - startUtc).TotalSeconds * sampleRate);
            var srcStart = (int)Math.Max(0, -offSamples);
            var dstStart = (int)Math.Max(0, offSamples);
            // The count is non-positive when the segment ends before the window or starts at or
            // after its end. In that case nothing is copied and no second is marked.
            var count = Math.Min(chunk.Length - srcStart, samples.Length - dstStart);
            if (count > 0)
            {
                Array.Copy(chunk, srcStart, samples, dstStart, count);
                // The end is floored, so a trailing partial second is not marked recorded. Later
                // segments overwrite earlier samples wherever they overlap.
                for (var sec = dstStart / sampleRate; sec < Math.Min(durSec, (dstStart + count) / sampleRate); sec++)
                    recorded[sec] = true;
            }
        }
        return new RecordingWindow(samples, startUtc, recorded, sampleRate);
    }
}
