/*
 * Builds a transcript report for a local date/time window and names its PDF file. For each
 * selected audio input it loads that input's transcript segments and detected audit results from
 * the database, keys both by local minute, and merges them into days of minute lines. Text per
 * minute comes from TranscriptMinutes.Build. Spot lines come from SpotLine and are sorted by
 * detection time within a minute. An input with neither text nor detections in the window is left
 * out of the report.
 */
using System.Globalization;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using Microsoft.EntityFrameworkCore;

namespace JaltaBex.Reporting;

/// <summary>Dado do relatório de transcrição: texto por minuto + resultados de auditoria detectados
/// no mesmo minuto (com o spot veiculado).</summary>
public sealed class TranscriptReportService(IDbContextFactory<AuditorDbContext> dbFactory, InputService inputs)
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    // Linha do rádio ao lado da transcrição: “Spot «…» às HH:mm:ss · N s”, no instante da detecção.
    private static string SpotLine(DateTime detectedLocal, AuditStatus status, string name, string? advertiser,
        double seconds)
    {
        // Uses the label of the first StatusInfo entry whose status matches, lowercased; when that
        // label is null, "veiculado" is used instead.
        var verb = ReportService.StatusInfo.FirstOrDefault(s => s.Status == status).Label?.ToLowerInvariant() ?? "veiculado";
        var anunc = string.IsNullOrWhiteSpace(advertiser) ? "" : $" ({advertiser})";
        // The "0" format rounds the duration, so 29.6 seconds prints as "30 s"; the time is in
        // 24-hour pt-BR form.
        return $"Spot «{name}»{anunc} {verb} às {detectedLocal.ToString("HH:mm:ss", PtBr)} · {seconds:0} s";
    }

    public async Task<TranscriptReport> LoadAsync(TranscriptReportRequest request, CancellationToken ct = default)
    {
        if (request.To < request.From) throw new ArgumentException("A data final é anterior à inicial.");
        // The day count is inclusive: From on the 1st and To on the 3rd counts as 3 days.
        if (request.To.DayNumber - request.From.DayNumber + 1 > TranscriptReportRequest.MaxDays)
            throw new ArgumentException($"O período máximo é de {TranscriptReportRequest.MaxDays} dias.");
        if (request.EndExclusive <= request.Start)
            throw new ArgumentException("O fim precisa ser depois do início.");
        // Start and EndExclusive are taken as local time and converted to UTC, giving the
        // half-open range [fromUtc, toUtc) used by both queries below.
        var fromUtc = DateTime.SpecifyKind(request.Start, DateTimeKind.Local).ToUniversalTime();
        var toUtc = DateTime.SpecifyKind(request.EndExclusive, DateTimeKind.Local).ToUniversalTime();

        // A null InputId keeps every input.
        var inputsList = (await inputs.GetAllAsync(ct))
            .Where(i => request.InputId is null || i.Id == request.InputId).ToList();

        // One context serves the queries of all inputs in the loop.
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var sections = new List<TranscriptSection>();
        foreach (var input in inputsList)
        {
            var segs = await db.TranscriptSegments.AsNoTracking()
                .Where(t => t.AudioInputId == input.Id && t.StartUtc >= fromUtc && t.StartUtc < toUtc)
                .OrderBy(t => t.StartUtc)
                .Select(t => new { t.StartUtc, t.EndUtc, t.Text })
                .ToListAsync(ct);

            // Only results with a detection time inside the window count, and the advertiser
            // filter below is an exact match applied only when it is non-empty.
            var allResults = db.AuditResults.AsNoTracking()
                .Where(r => r.DetectedUtc != null && r.DetectedUtc >= fromUtc && r.DetectedUtc < toUtc &&
                            r.ScheduleItem!.AudioInputId == input.Id);
            if (request.Advertiser is { Length: > 0 } adv)
                allResults = allResults.Where(r => r.ScheduleItem!.Spot!.Advertiser == adv);
            var results = await allResults
                .Select(r => new { r.DetectedUtc, r.Status, Name = r.ScheduleItem!.Spot!.Name,
                                   r.ScheduleItem!.Spot!.Advertiser,
                                   r.ScheduleItem!.Spot!.DurationSeconds })
                .ToListAsync(ct);

            var minutes = TranscriptMinutes.Build(segs.Select(s =>
                new TranscriptPhrase(s.StartUtc.ToLocalTime(), s.EndUtc.ToLocalTime(), s.Text)));
            // ToDictionary throws on a repeated key, so this expects at most one entry per
            // MinuteLocal from Build.
            var texts = minutes.ToDictionary(m => m.MinuteLocal, m => m.Text);
            // Várias exibições simultâneas na mesma rádio → várias linhas de spot no mesmo minuto,
            // em ordem cronológica.
            var spotLines = results
                .Select(s => (LocalTime: s.DetectedUtc!.Value.ToLocalTime(),
                    Line: SpotLine(s.DetectedUtc!.Value.ToLocalTime(), s.Status, s.Name, s.Advertiser,
                        s.DurationSeconds)))
                .GroupBy(s => Floor(s.LocalTime))
                .ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.OrderBy(s => s.LocalTime)
                    .Select(s => s.Line).ToList());
            // Takes the union of minutes, so a minute with only detections gets null text and a
            // minute with only text gets an empty spot list; lines are then grouped by local date.
            var days = texts.Keys.Concat(spotLines.Keys).Distinct().OrderBy(m => m)
                .Select(m => new TranscriptLine(m, texts.GetValueOrDefault(m), spotLines.GetValueOrDefault(m) ?? []))
                .GroupBy(l => DateOnly.FromDateTime(l.MinuteLocal))
                .Select(g => new TranscriptDay(g.Key, g.ToList()))
                .ToList();
            if (days.Count > 0) sections.Add(new TranscriptSection(input.Id, input.Name, days));
        }
        return new TranscriptReport(request, sections, DateTime.Now);
    }

    /// <summary>
    /// Drops seconds and fractions but keeps Kind, so 10:15:42.7 becomes 10:15:00.
    /// </summary>
    private static DateTime Floor(DateTime t) => new(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0, t.Kind);

    public static string DefaultFileName(TranscriptReportRequest request, string? inputName)
    {
        var rel = inputName is null ? "todas" : RecordingPaths.ToFolderName(inputName);
        // Whole-day windows are named by From and To. Otherwise the end is shown as the last
        // included minute: an exclusive end of 18:00 prints as 1759.
        if (request.Start.TimeOfDay == TimeSpan.Zero && request.EndExclusive.TimeOfDay == TimeSpan.Zero)
            return $"transcricao_{rel}_{request.From:yyyyMMdd}_{request.To:yyyyMMdd}.pdf";
        return $"transcricao_{rel}_{request.Start:yyyyMMdd-HHmm}_{request.EndExclusive.AddMinutes(-1):yyyyMMdd-HHmm}.pdf";
    }
}
