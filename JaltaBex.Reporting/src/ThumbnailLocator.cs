using System.Globalization;
using JaltaBex.Core;

namespace JaltaBex.Reporting;

/// <summary>
/// Acha, nas pastas diárias da entrada (<c>{entrada}/{aaaa-MM-dd}/thumbs/HH-mm-ss.jpg</c>, hora local),
/// a miniatura gravada mais perto do instante da veiculação.
/// </summary>
public static class ThumbnailLocator
{
    /// <summary>Até onde, antes ou depois do instante, uma miniatura ainda vale pelo minuto da veiculação.</summary>
    public static readonly TimeSpan Reach = TimeSpan.FromMinutes(1);

    /// <summary>Caminho da miniatura mais próxima de <paramref name="utc"/> (dentro de <see cref="Reach"/>); null sem nenhuma.</summary>
    public static string? Find(string recordingsRoot, string inputFolder, DateTime utc)
    {
        var local = utc.ToLocalTime();
        string? best = null;
        var bestGap = Reach;
        // A janela pode atravessar a meia-noite: olha o dia anterior e o seguinte também.
        foreach (var day in new[] { (local - Reach).Date, (local + Reach).Date }.Distinct())
        {
            var dir = Path.Combine(recordingsRoot, inputFolder, RecordingPaths.DayFolder(day), RecordingPaths.ThumbnailFolder);
            if (!Directory.Exists(dir)) continue;
            foreach (var path in Directory.EnumerateFiles(dir, "*.jpg"))
            {
                if (!TimeSpan.TryParseExact(Path.GetFileNameWithoutExtension(path), @"hh\-mm\-ss",
                        CultureInfo.InvariantCulture, out var moment))
                    continue;
                var gap = (day + moment - local).Duration();
                if (gap <= bestGap)
                {
                    bestGap = gap;
                    best = path;
                }
            }
        }
        return best;
    }

    /// <summary>A miniatura como <c>data:image/jpeg;base64,…</c>, para o HTML levar a imagem dentro; null sem arquivo.</summary>
    public static string? DataUri(string? path) =>
        path is not null && File.Exists(path)
            ? "data:image/jpeg;base64," + Convert.ToBase64String(File.ReadAllBytes(path))
            : null;
}
