/*
 * Loads detection results for a spot audit and turns them into a report document. LoadAsync checks
 * the day range, filters the schedule by days, input, advertiser and chosen spots, and looks up
 * the input name and the recordings root before calling Build. Build is static: the generation
 * time and the thumbnail lookup come in as arguments, so it works without any service. It groups
 * the items into one section per spot and writes one row per airing through Row, formatted for
 * pt-BR. It also adds per-spot and overall totals and a one-line description of the filters in
 * use.
 */
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;

namespace JaltaBex.Reporting;

/// <summary>
/// Relatório da grade detalhada: o que passou em cada spot, uma linha por veiculação,
/// contagens e, no spot ao vivo, o que foi falado.
/// </summary>
public sealed class SpotReportService
{
    private readonly ScheduleService _schedule;
    private readonly InputService _inputs;
    /// <summary>
    /// Optional: when it is absent, no thumbnail function reaches Build and every row's ThumbPath
    /// stays null.
    /// </summary>
    private readonly SettingsService? _settings;

    /// <summary>
    /// Counts days inclusively, so From equal to To is one day; a span whose DayNumber difference
    /// is 92 passes, and 93 is rejected.
    /// </summary>
    public const int MaxDays = 93;

    public SpotReportService(ScheduleService schedule, InputService inputs, SettingsService? settings = null)
    {
        _schedule = schedule;
        _inputs = inputs;
        _settings = settings;
    }

    public async Task<SpotReport> LoadAsync(SpotReportRequest request,
        IReadOnlyList<string>? spotNames = null, CancellationToken ct = default)
    {
        if (request.To < request.From)
            throw new ArgumentException("A data final é anterior à inicial.");
        if (request.To.DayNumber - request.From.DayNumber + 1 > MaxDays)
            throw new ArgumentException($"O período máximo é de {MaxDays} dias.");

        // The `with` expression adds the chosen spot ids to the filter that ForLocalDays built
        // from the days, input and advertiser.
        var filter = ResultFilter.ForLocalDays(request.From, request.To,
            request.InputId, request.Advertiser) with { SpotIds = request.SpotIds };

        var items = await _schedule.GetResultsAsync(filter, ct);
        // The input name is looked up only when an input was requested; if the lookup returns
        // nothing the name is null and Build adds no input filter text.
        var inputName = request.InputId is { } id ? (await _inputs.GetAsync(id, ct))?.Name : null;
        var root = _settings is null ? null : (await _settings.GetAsync(ct)).RecordingsRoot;
        return Build(request, items, inputName, spotNames, DateTime.Now,
            root is null ? null : i => ReportService.ThumbnailFor(i, root));
    }

    /// <summary>Monta o documento.</summary>
    public static SpotReport Build(SpotReportRequest request,
        IReadOnlyList<ScheduleItem> items, string? inputName,
        IReadOnlyList<string>? spotNames, DateTime generatedLocal,
        Func<ScheduleItem, string?>? thumbFor = null)
    {
        // Sections are keyed by SpotId. The spot's name, code, advertiser, duration and live-read
        // flag, as well as the input name, are all taken from the first item of the group.
        var sections = items
            .GroupBy(i => i.SpotId)
            .Select(g =>
            {
                var first = g.First().Spot;
                // Rows and the section totals use the same list, sorted by scheduled UTC time, so
                // the table reads chronologically.
                var ordered = g.OrderBy(i => i.ScheduledUtc).ToList();
                return new SpotReportSection(first.Id, first.Name, first.Code,
                    first.Advertiser, g.First().AudioInput?.Name ?? "",
                    first.DurationSeconds,
                    SpotReportTotals.Of(ordered.Select(i => i.Result.Status)),
                    [.. ordered.Select(i => Row(i) with { ThumbPath = thumbFor?.Invoke(i) })])
                { LiveRead = first.IsLiveRead };
            })
            .OrderBy(s => s.Advertiser, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(s => s.InputName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        var filters = new List<string>();
        if (inputName is not null) filters.Add("Entrada: " + inputName);
        if (!string.IsNullOrEmpty(request.Advertiser)) filters.Add("Anunciante: " + request.Advertiser);
        // Spot names are listed only when one to three are supplied. Otherwise the count of chosen
        // ids is shown, for example five ids give "5 spots escolhidos".
        if (request.SpotIds is { Count: > 0 } chosen)
            filters.Add(spotNames is { Count: > 0 and <= 3 }
                ? "Spot: " + string.Join(", ", spotNames)
                : $"{chosen.Count} spots escolhidos");

        // Overall totals are computed over every item, independent of the section grouping.
        return new SpotReport(request,
            filters.Count == 0 ? "Todas as entradas, anunciantes e spots" : string.Join(" · ", filters),
            SpotReportTotals.Of(items.Select(i => i.Result.Status)),
            sections,
            generatedLocal);
    }

    private static SpotReportRow Row(ScheduleItem i)
    {
        var r = i.Result;
        // A status missing from StatusInfo yields the default entry, so the label falls back to
        // the enum name and the CSS class to "idle".
        var status = ReportService.StatusInfo.FirstOrDefault(s => s.Status == r.Status);
        // Items of an open schedule (found inside a window) have no fixed scheduled time, so the time column shows
        // "Indeterm." instead of a clock.
        var indeterminate = i.Source == ScheduleSource.Open;
        var local = i.ScheduledUtc.ToLocalTime();
        // Offset is rounded to whole seconds with an explicit sign, for example 3.4 becomes "+3 s"
        // and -2 becomes "−2 s". Coverage is shown as a percentage with no decimals. Missing
        // values show "—".
        return new SpotReportRow(
            ScheduledLocal: local,
            Open: indeterminate,
            Scheduled: indeterminate ? "Indeterm." : local.ToString("HH:mm:ss", PtBr),
            Detected: r.DetectedUtc?.ToLocalTime().ToString("HH:mm:ss", PtBr) ?? "—",
            Offset: r.OffsetSeconds is { } off ? (off >= 0 ? "+" : "−") + Math.Abs(off).ToString("0", PtBr) + " s" : "—",
            Status: status.Label ?? r.Status.ToString(),
            Css: status.Css ?? "idle",
            Coverage: r.Coverage?.ToString("P0", PtBr) ?? "—",
            Message: r.Message ?? "")
        {
            // Only live-read spots carry the transcript; for every other spot Spoken is null.
            Spoken = i.Spot?.IsLiveRead == true ? r.Transcript : null,
        };
    }

    /// <summary>
    /// The name uses the input's folder-style name, or "todas" when no input was chosen, followed
    /// by From and To as yyyyMMdd.
    /// </summary>
    public static string DefaultFileName(SpotReportRequest request, string? inputName) =>
        $"auditoria-spots_{(inputName is null ? "todas" : RecordingPaths.ToFolderName(inputName))}_{request.From:yyyyMMdd}_{request.To:yyyyMMdd}.pdf";

    /// <summary>
    /// A fixed culture keeps times, percentages and dates the same regardless of the machine's
    /// regional settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
}
