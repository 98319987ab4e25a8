using System.Text.Json;
using JaltaBex.Core.Integrity;
using Microsoft.EntityFrameworkCore;

namespace JaltaBex.Data;

// Os selos por dia (contrato v1.5 §7) — ordem natural do servidor sobre a
// cadeia de integridade gravada no próprio host (minuto e clipe de vídeo).
public static class SealDays
{
    // Meia-noite local do servidor (mesmo critério da API) — /seal/{data}.
    public static DateTime LocalMidnightUtc(DateOnly day)
        => day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime();

    // Data local do servidor em que o clipe COMEÇA — o filtro /seal/{data} dos
    // selos de vídeo casa pelo StartUtc.
    public static DateOnly DayOf(DateTime startUtc) => DateOnly.FromDateTime(startUtc.ToLocalTime());

    /// <summary>
    /// Only minutes with both Sha256 and ChainHash enter the day's chain; the range is half-open on
    /// StartUtc, ordered by start then Id so ties stay stable.
    /// </summary>
    public static Task<List<SealedMinute>> LoadAsync(AuditorDbContext db, DateTime fromUtc, DateTime toUtc,
        CancellationToken ct = default)
        => db.Segments.AsNoTracking()
            .Where(s => s.ChainHash != null && s.Sha256 != null && s.StartUtc >= fromUtc && s.StartUtc < toUtc)
            .OrderBy(s => s.StartUtc).ThenBy(s => s.Id)
            .Select(s => new SealedMinute(s.Id, s.AudioInputId, s.AudioInput.FolderName,
                s.StartUtc, s.EndUtc, s.RelativePath, s.Sha256!, s.ChainHash!))
            .ToListAsync(ct);

    // Os clipes de vídeo do intervalo (clipe sem Sha256 ou sem encadeamento fica
    // de fora da cadeia do dia, como o minuto sem SHA).
    public static Task<List<SealedMinute>> LoadVideoAsync(AuditorDbContext db, DateTime fromUtc, DateTime toUtc,
        CancellationToken ct = default)
        => db.VideoSegments.AsNoTracking()
            .Where(v => v.ChainHash != null && v.Sha256 != null && v.StartUtc >= fromUtc && v.StartUtc < toUtc)
            .OrderBy(v => v.StartUtc).ThenBy(v => v.Id)
            .Select(v => new SealedMinute(v.Id, v.AudioInputId, v.AudioInput.FolderName,
                v.StartUtc, v.EndUtc, v.RelativePath, v.Sha256!, v.ChainHash!))
            .ToListAsync(ct);

    // Entradas do dia, ordem estável por InputId (id do catálogo) — a mesma chave
    // do selo publicado, para a comparação ponto a ponto.
    public static List<DayInputSeal> Inputs(IEnumerable<SealedMinute> dayMinutes)
        => dayMinutes.GroupBy(m => m.InputId)
            .Select(g =>
            {
                // Last relies on the StartUtc/Id order from the loaders, so the input's final
                // chain hash comes from its latest minute; unordered input would pick an arbitrary
                // one.
                var last = g.Last();
                // Count is the number of sealed entries per input, e.g. 1440 for a full day of
                // minutes.
                return new DayInputSeal(g.Key, last.Folder, g.Count(), last.Chain);
            })
            .OrderBy(i => i.InputId).ToList();

    // As entradas amarradas no ponto de ancoragem do dia (a pasta na chave "audio"
    // para áudio, "video" para vídeo). Detalhe ausente ou ilegível = dia sem ponto:
    // lista vazia.
    public static List<DayInputSeal> AnchoredInputs(string? detailJson) => AnchoredLines(detailJson, "audio");

    /// <summary>
    /// Video lines carry "video" instead of "audio", so each kind reads only its own lines from
    /// the same detail.
    /// </summary>
    public static List<DayInputSeal> AnchoredVideoInputs(string? detailJson) => AnchoredLines(detailJson, "video");

    // Lê as linhas do detalhe da ancoragem que trazem a chave de pasta pedida;
    // linha sem essa chave fica de fora.
    private static List<DayInputSeal> AnchoredLines(string? detailJson, string folderKey)
    {
        // Null, empty or whitespace detail means no anchor point: empty list.
        if (string.IsNullOrWhiteSpace(detailJson)) return [];
        try
        {
            // A non-array root, a missing "id"/"minutos"/"cadeia" key or a wrong type throws
            // and falls into the catch below, so one bad line empties the whole list.
            using var doc = JsonDocument.Parse(detailJson);
            return doc.RootElement.EnumerateArray()
                .Where(e => e.TryGetProperty(folderKey, out _))
                .Select(e => new DayInputSeal(
                    e.GetProperty("id").GetInt32(),
                    e.GetProperty(folderKey).GetString() ?? "",
                    e.GetProperty("minutos").GetInt32(),
                    e.GetProperty("cadeia").GetString() ?? ""))
                .OrderBy(i => i.InputId)
                .ToList();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            // detalhe legado/ilegível = dia sem ponto: lista vazia (veredito honesto)
            return [];
        }
    }

    // Dedução das entradas APAGADAS (contrato §7): entrada amarrada no ponto e
    // ausente da lista atual volta à lista com pasta/contagem/último do ponto.
    public static List<DayInputSeal> WithDeletedInputs(IReadOnlyList<DayInputSeal> current, string? anchorDetail,
        out IReadOnlyList<DayInputSeal> missing)
        => WithDeleted(current, AnchoredInputs(anchorDetail), out missing);

    /// <summary>
    /// Same deletion rule as audio, using the anchor's video lines.
    /// </summary>
    public static List<DayInputSeal> WithDeletedVideoInputs(IReadOnlyList<DayInputSeal> current, string? anchorDetail,
        out IReadOnlyList<DayInputSeal> missing)
        => WithDeleted(current, AnchoredVideoInputs(anchorDetail), out missing);

    /// <summary>
    /// Inputs match only by InputId; an anchored input present now is kept as current, even if its
    /// count or last hash differ.
    /// </summary>
    private static List<DayInputSeal> WithDeleted(IReadOnlyList<DayInputSeal> current, List<DayInputSeal> anchored,
        out IReadOnlyList<DayInputSeal> missing)
    {
        var present = current.Select(i => i.InputId).ToHashSet();
        var deleted = anchored.Where(i => !present.Contains(i.InputId)).ToList();
        // Missing holds only anchored inputs absent now, e.g. current {1,3} and anchor {1,2,3}
        // give missing {2} and result {1,2,3}.
        missing = deleted;
        return current.Concat(deleted).OrderBy(i => i.InputId).ToList();
    }
}
