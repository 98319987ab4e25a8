using System.Globalization;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Core.LiveRead;
using JaltaBex.Data;
using Microsoft.EntityFrameworkCore;

namespace JaltaBex.Matching;

/// <summary>
/// Audita um testemunhal de leitura ao vivo: a exigência não é um áudio a ser reconhecido, mas
/// os itens do roteiro a serem ditos juntos na janela da veiculação, conferidos na transcrição.
/// </summary>
public sealed class LiveReadAuditor
{
    private readonly IDbContextFactory<AuditorDbContext> _dbFactory;

    public LiveReadAuditor(IDbContextFactory<AuditorDbContext> dbFactory) => _dbFactory = dbFactory;

    /// <summary>
    /// A janela já foi transcrita? Resta saber se há algum segmento nela ainda aguardando transcrição.
    /// </summary>
    public async Task<bool> IsTranscribedAsync(int inputId, DateTime fromUtc, DateTime toUtc,
        DateTime nowUtc, CancellationToken ct = default)
    {
        // Segmento pendente há mais tempo que o prazo de espera é dado como perdido: sem isto, a
        // auditoria ficaria pendente para sempre. Em vez disso, o que já foi transcrito basta.
        var giveUp = nowUtc - LiveReadRules.TranscriptionCatchUp;

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // This returns true when no available segment overlapping the window is still pending.
        // Pending segments that started before the give-up point no longer block the audit.
        return !await db.Segments.AsNoTracking().AnyAsync(x =>
            x.AudioInputId == inputId && x.Status == SegmentStatus.Available &&
            x.EndUtc > fromUtc && x.StartUtc < toUtc &&
            x.Transcription == SegmentTranscription.Pending &&
            x.StartUtc >= giveUp, ct);
    }

    /// <summary>
    /// A locução transcrita na janela, em ordem de início.
    /// </summary>
    public async Task<List<LiveReadPhrase>> PhrasesAsync(int inputId, DateTime fromUtc, DateTime toUtc,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // A phrase is included only when its start falls inside the window, so speech that begins
        // before the window is left out. Phrases are kept in start order.
        var rows = await db.TranscriptSegments.AsNoTracking()
            .Where(x => x.AudioInputId == inputId && x.StartUtc >= fromUtc && x.StartUtc < toUtc)
            .OrderBy(x => x.StartUtc)
            .Select(x => new { x.StartUtc, x.EndUtc, x.Text })
            .ToListAsync(ct);

        return rows.Select(x => new LiveReadPhrase(x.StartUtc, x.EndUtc, x.Text)).ToList();
    }

    /// <summary>
    /// Fração da janela que a transcrição cobriu. Separa "não foi ouvido" de "foi ouvido e não é o
    /// comercial".
    /// </summary>
    public async Task<double> TranscribedFractionAsync(int inputId, DateTime fromUtc, DateTime toUtc,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var segs = await db.Segments.AsNoTracking()
            .Where(x => x.AudioInputId == inputId && x.Status == SegmentStatus.Available &&
                x.EndUtc > fromUtc && x.StartUtc < toUtc && x.Transcription == SegmentTranscription.Done)
            .Select(x => new { x.StartUtc, x.EndUtc })
            .ToListAsync(ct);

        // Each segment is clipped to the window before its length is added. For a window starting
        // at 10:00:00, a segment from 09:59:50 to 10:00:20 adds 20 s.
        var covered = segs.Sum(s => Math.Max(0, ((s.EndUtc < toUtc ? s.EndUtc : toUtc)
                     - (s.StartUtc > fromUtc ? s.StartUtc : fromUtc)).TotalSeconds));
        // The sum is divided by the window length and clamped to [0, 1].
        return Math.Clamp(covered / (toUtc - fromUtc).TotalSeconds, 0, 1);
    }

    public async Task<AuditResult?> AuditAsync(ScheduleItem item, bool final,
        CancellationToken ct = default)
    {
        var spot = item.Spot;
        var items = LiveReadItems.Parse(spot.LiveReadItems);
        var strict = AuditRules.StrictWindow(item, spot.DurationSeconds);
        // The final round searches the wider window, so a late airing can still be found.
        var (from, to) = final
            ? AuditRules.ExtendedWindow(item, spot.DurationSeconds) : strict;

        var phrases = await PhrasesAsync(item.AudioInputId, from, to, ct);
        // Coverage is always measured over the strict window, even in the final round when phrases
        // come from the extended window.
        var fraction = await TranscribedFractionAsync(item.AudioInputId, strict.From, strict.To, ct);
        // With no script items there is no match. The result is then NotAired or NoRecording,
        // depending only on coverage.
        var match = items.Count == 0 ? null : LiveReadMatcher.FindBest(items, phrases,
            LiveReadMatcher.GroupSpan(spot.DurationSeconds), item.ScheduledUtc, spot.Script);

        var result = Evaluate(items, match, item.ScheduledUtc, item.ToleranceSeconds, fraction);

        // Antes da rodada final só o veredito positivo fica: a transcrição pode chegar depois e mudar o resto.
        if (!final && result.Status != AuditStatus.Aired) return null;

        // The schedule link is set only on results that are actually returned.
        result.ScheduleItemId = item.Id;
        return result;
    }

    /// <summary>
    /// O veredito: o melhor conjunto de itens do testemunhal achados juntos na transcrição, mais o
    /// quanto ele ficou fora do horário. Com menos da metade dos itens, o testemunhal não foi
    /// encontrado se a janela foi transcrita, e a auditoria é inconclusiva se não foi.
    /// </summary>
    public static AuditResult Evaluate(IReadOnlyList<LiveReadItem> items, LiveReadMatch? match,
        DateTime scheduledUtc, int toleranceSeconds, double transcribedFraction)
    {
        // Ao menos metade dos itens precisa ter sido dita para contar como o testemunhal.
        var real = match is not null && match.Found.Count * 2 >= items.Count;
        // A positive offset means the read started after the scheduled time. A match at
        // 10:00:07.456 against 10:00:00 gives 7.46.
        double? offset = real ? Math.Round((match!.StartUtc - scheduledUtc).TotalSeconds, 2) : null;

        // Partial is checked before the timing, so an incomplete read is reported as partial even
        // when it aired on time. NoRecording applies below 80% transcription coverage, for
        // example 0.75.
        var status = !real
            ? transcribedFraction < AuditRules.MinRecordedFraction ? AuditStatus.NoRecording : AuditStatus.NotAired
            : !match!.IsComplete ? AuditStatus.Partial
            : Math.Abs(offset!.Value) <= toleranceSeconds ? AuditStatus.Aired : AuditStatus.OffSchedule;

        // The message is cut to 500 characters and the excerpt to 20000. A whitespace-only excerpt
        // is still kept.
        return new AuditResult
        {
            Status = status,
            DetectedUtc = real ? match!.StartUtc : null,
            DetectedEndUtc = real ? match!.EndUtc : null,
            OffsetSeconds = offset,
            Coverage = match is null ? null : Math.Round(match.Coverage, 3),
            Confidence = match?.Confidence,
            RecordedFraction = Math.Round(transcribedFraction, 3),
            Message = Truncate(Describe(items, match, status, offset, transcribedFraction), 500),
            Transcript = match?.Excerpt is { Length: > 0 } x ? Truncate(x, 20000) : null,
            TranscribedUtc = match is null ? null : DateTime.UtcNow,
            AuditedUtc = DateTime.UtcNow
        };
    }

    public static string Describe(IReadOnlyList<LiveReadItem> items, LiveReadMatch? match,
        AuditStatus status, double? offset, double transcribed)
    {
        var found = match?.Found.Count ?? 0;
        var got = $"{found} de {items.Count} itens";
        // Missing holds indexes into items, and each is shown by its label.
        var missing = match is { Missing.Count: > 0 }
            ? " Faltou: " + string.Join(", ", match.Missing.Select(i => "\"" + items[i].Label + "\"")) + "."
            : "";
        var adh = match?.ScriptAdherence is { } a ? $" Roteiro: {a.ToString("P0", PtBr)} dito." : "";

        return status switch
        {
            AuditStatus.Aired => $"Testemunhal no ar {AuditEngine.FormatOffset(offset!.Value)}: {got}.{adh}",
            AuditStatus.OffSchedule => $"Testemunhal fora da tolerância, {AuditEngine.FormatOffset(offset!.Value)}: {got}.{adh}",
            AuditStatus.Partial => $"Testemunhal parcial, {AuditEngine.FormatOffset(offset!.Value)}: {got}.{missing}{adh}",
            AuditStatus.NotAired => found == 0
                ? "Testemunhal não encontrado na transcrição (" + transcribed.ToString("P0", PtBr) + " da janela transcrita)."
                : "Testemunhal não encontrado: só " + got + " ditos juntos." + missing,
            AuditStatus.NoRecording =>
                "Transcrição insuficiente para auditar: só " + transcribed.ToString("P0", PtBr) + " da janela foi gravada e transcrita.",
            _ => ""
        };
    }

    /// <summary>
    /// The cut counts UTF-16 characters, not bytes.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>
    /// Percentages in messages use pt-BR formatting, so they match the Portuguese text.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
}
