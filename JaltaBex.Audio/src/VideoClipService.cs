using System.Diagnostics;
using JaltaBex.Core;
using JaltaBex.Data;
using Microsoft.EntityFrameworkCore;

namespace JaltaBex.Audio;

/// <summary>Um arquivo de vídeo gravado (um minuto, MPEG-TS) que cobre parte de um trecho.</summary>
public sealed record VideoPart(string Path, DateTime StartUtc, DateTime EndUtc);

/// <summary>Um vídeo pronto para tocar: o arquivo e o instante (UTC) do seu começo.</summary>
public sealed record VideoClip(string Path, DateTime StartUtc);

/// <summary>
/// O vídeo gravado de um trecho: acha os arquivos de vídeo da entrada que cobrem o período e os junta num
/// só arquivo MPEG-TS, sem recodificar.
/// </summary>
public sealed class VideoClipService(IDbContextFactory<AuditorDbContext> dbFactory, SettingsService settings)
{
    /// <summary>Os arquivos de vídeo disponíveis da entrada que tocam o período, em ordem, só os que existem no disco.</summary>
    public async Task<IReadOnlyList<VideoPart>> GetPartsAsync(int inputId, DateTime startUtc, DateTime endUtc, CancellationToken ct = default)
    {
        var root = (await settings.GetAsync(ct)).RecordingsRoot;
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var rows = await db.VideoSegments
            .AsNoTracking()
            .Where(v => v.AudioInputId == inputId && v.Status == SegmentStatus.Available
                        && v.StartUtc < endUtc && v.EndUtc > startUtc)
            .OrderBy(v => v.StartUtc)
            .Select(v => new { v.RelativePath, v.StartUtc, v.EndUtc })
            .ToListAsync(ct);
        return rows
            .Select(r => new VideoPart(Path.Combine(root, r.RelativePath), r.StartUtc, r.EndUtc))
            .Where(p => File.Exists(p.Path))
            .ToList();
    }

    /// <summary>
    /// Junta <paramref name="parts"/> em <paramref name="outputPath"/>. Sem período, os arquivos MPEG-TS são
    /// emendados como estão; com período, o ffmpeg corta o trecho sem recodificar (começa no quadro-chave
    /// anterior ao início). Sem partes, lança <see cref="InvalidOperationException"/>.
    /// </summary>
    public static async Task<VideoClip> JoinAsync(IReadOnlyList<VideoPart> parts, string outputPath,
        DateTime? startUtc = null, DateTime? endUtc = null, CancellationToken ct = default)
    {
        if (parts.Count == 0)
        {
            throw new InvalidOperationException("Não há vídeo gravado neste trecho.");
        }
        var first = parts[0].StartUtc;
        if (startUtc is null && endUtc is null)
        {
            await ConcatAsync(parts, outputPath, ct);
            return new VideoClip(outputPath, first);
        }

        var ffmpeg = FfmpegLocator.Find() ?? throw new InvalidOperationException(FfmpegLocator.NotFoundMessage);
        var joined = outputPath + ".emendado.ts";
        try
        {
            await ConcatAsync(parts, joined, ct);
            var from = startUtc is { } s && s > first ? s : first;
            var to = endUtc ?? parts[^1].EndUtc;
            var info = new ProcessStartInfo(ffmpeg)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
            };
            foreach (var arg in new[]
                     {
                         "-hide_banner", "-nostdin", "-y",
                         "-ss", (from - first).TotalSeconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                         "-i", joined,
                         "-t", Math.Max(1, (to - from).TotalSeconds).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                         "-c", "copy", "-f", "mpegts", outputPath,
                     })
            {
                info.ArgumentList.Add(arg);
            }
            using var process = Process.Start(info) ?? throw new InvalidOperationException("Não foi possível iniciar o FFmpeg.");
            var error = process.StandardError.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct);
            if (process.ExitCode != 0)
            {
                var lines = (await error).Split('\n', StringSplitOptions.RemoveEmptyEntries);
                throw new InvalidOperationException("O FFmpeg não conseguiu cortar o vídeo: " + (lines.LastOrDefault()?.Trim() ?? $"código {process.ExitCode}"));
            }
            return new VideoClip(outputPath, from);
        }
        finally
        {
            try { File.Delete(joined); } catch (IOException) { }
        }
    }

    // MPEG-TS é feito de pacotes independentes: os minutos emendados byte a byte tocam como um arquivo só.
    private static async Task ConcatAsync(IReadOnlyList<VideoPart> parts, string outputPath, CancellationToken ct)
    {
        await using var output = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true);
        foreach (var part in parts)
        {
            await using var input = new FileStream(part.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20, true);
            await input.CopyToAsync(output, ct);
        }
    }
}
