/*
 * Loads a period's audited schedule results, turns them into a ReportModel and renders that model
 * as HTML with a Scriban template embedded in the assembly. The instance RenderAsync runs
 * LoadAsync and then BuildModel. When settings are available it also adds thumbnails as data URIs.
 * It then calls RenderModelAsync, and ExportAsync writes that output to a file. The static
 * RenderAsync overload skips the database and lets the caller supply per-row audio, verification
 * and thumbnail links. BuildModel and Breakdown expect every item to carry a Result.
 */
using System.Globalization;
using System.Reflection;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using Scriban;
using Scriban.Runtime;

namespace JaltaBex.Reporting;

public class ReportService
{
    private readonly ScheduleService _schedule;
    private readonly InputService _inputs;
    /// <summary>
    /// This is optional. Without it, the instance RenderAsync produces rows with no thumbnails.
    /// </summary>
    private readonly SettingsService? _settings;

    public ReportService(
        ScheduleService schedule,
        InputService inputs,
        SettingsService? settings = null)
    {
        _schedule = schedule;
        _inputs = inputs;
        _settings = settings;
    }

    // ========== MINUTO EXATO, COM MINIATURA ==========

    // Miniatura do exato minuto da veiculação. Null quando não há detecção
    // ou a entrada de áudio do spot.
    public static string? ThumbnailFor(ScheduleItem item, string recordingsRoot)
    {
        // Both a detection time and an audio input are needed, because the lookup uses the input's
        // folder and the detected instant.
        if (item.Result?.DetectedUtc is not { } detected || item.AudioInput is not { } input)
            return null;

        return ThumbnailLocator.Find(recordingsRoot, input.FolderName, detected);
    }

    // ========== RENDERIZAÇÃO ==========

    static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// The template is parsed once, on the first render, and is shared across calls. With the
    /// default Lazy mode, an exception from LoadTemplate is cached and thrown again on each later
    /// render.
    /// </summary>
    static readonly Lazy<Template> ReportTemplate = new(LoadTemplate);

    /// Monta o documento HTML inline, pronto pra mandar por e-mail ou abrir no navegador.
    public async Task<string> RenderAsync(
        ReportRequest request, CancellationToken ct = default)
    {
        var (items, inputName) = await LoadAsync(request, ct);
        // A null root turns thumbFor off entirely. Audio, verification and index links are never
        // set on this path.
        var root = _settings is null ? null : (await _settings.GetAsync(ct)).RecordingsRoot;
        return await RenderModelAsync(BuildModel(request, items, inputName,
            thumbFor: root is null ? null
                : i => ThumbnailLocator.DataUri(ThumbnailFor(i, root))));
    }

    // Sem acesso ao banco: o chamador já tem os spots carregados.
    public static Task<string> RenderAsync(
        ReportRequest request,
        IReadOnlyList<ScheduleItem> items,
        string inputName,
        Func<ScheduleItem, string?>? audioUrlFor,
        string? indexLink = null,
        Func<ScheduleItem, (string Url, string ManifestUrl)?>? verifyFor = null,
        Func<ScheduleItem, bool>? verifyWaiting = null,
        Func<ScheduleItem, string?>? thumbFor = null)
    {
        var model = BuildModel(request, items, inputName, audioUrlFor, verifyFor, verifyWaiting, thumbFor);
        // BuildModel has no index-link parameter, so the link is set on the finished model.
        model.IndexLink = indexLink;
        return RenderModelAsync(model);
    }

    internal static async Task<string> RenderModelAsync(ReportModel model)
    {
        // Mantém os nomes .NET dos membros no template.
        var context = new TemplateContext { MemberRenamer = m => m.Name };
        var globals = new ScriptObject();
        // Importing the model puts its properties at the top level of the template, not under a
        // model variable.
        globals.Import(model, renamer: m => m.Name);
        // Funções de texto expostas ao template.
        globals.Import("esc", new Func<string, string>(Escape));
        // Marked escapes first and then replaces the control characters with mark tags. Escape
        // leaves those characters untouched, so the tags survive while the rest of the text stays
        // escaped.
        globals.Import("marked", new Func<string, string>(Marked));

        context.PushGlobal(globals);
        return await ReportTemplate.Value.RenderAsync(context);
    }

    /// Gera o documento e grava em <paramref name="folder"/>.
    public async Task<string> ExportAsync(
        ReportRequest request, string folder, CancellationToken ct = default)
    {
        string html = await RenderAsync(request, ct);
        Directory.CreateDirectory(folder);
        // The local time of export is appended, e.g. auditoria_20260706_143005.html. Two exports
        // of the same request in the same second overwrite each other.
        string path = Path.Combine(folder, $"{BaseName(request)}_{DateTime.Now:HHmmss}.html");
        await File.WriteAllTextAsync(path, html, ct);
        return path;
    }

    /// Nome canônico: <c>auditoria_20260706-20260712[_Anunciante]</c>.
    public static string BaseName(ReportRequest request)
    {
        // A single day gives one date, e.g. auditoria_20260706. A range gives both dates.
        string range = request.From == request.To
            ? $"auditoria_{request.From:yyyyMMdd}"
            : $"auditoria_{request.From:yyyyMMdd}-{request.To:yyyyMMdd}";
        // The advertiser suffix is passed through RecordingPaths.ToFolderName before it is
        // appended.
        if (!string.IsNullOrEmpty(request.Advertiser))
            range += "_" + RecordingPaths.ToFolderName(request.Advertiser);
        return range;
    }

    // ========== DADOS ==========

    /// Carrega os spots do período.
    public async Task<(IReadOnlyList<ScheduleItem> Items, string? InputName)> LoadAsync(
        ReportRequest request, CancellationToken ct = default)
    {
        // This check runs in window mode as well, so From and To must be consistent even when
        // StartLocal and EndLocal drive the query.
        if (request.To < request.From)
            throw new ArgumentException("A data final é anterior à inicial.");

        // Window mode treats StartLocal and EndLocal as local times and converts them to UTC. It
        // assumes both have values whenever IsWindow is true. Otherwise whole local days from From
        // to To are queried.
        var filter = request.IsWindow
            ? new ResultFilter(
                DateTime.SpecifyKind(request.StartLocal!.Value, DateTimeKind.Local).ToUniversalTime(),
                DateTime.SpecifyKind(request.EndLocal!.Value, DateTimeKind.Local).ToUniversalTime(),
                request.InputId, request.Advertiser)
            : ResultFilter.ForLocalDays(request.From, request.To, request.InputId, request.Advertiser);

        var items = await _schedule.GetResultsAsync(filter, ct);

        // The input name is looked up only when the request filters by input. It stays null if
        // that input is not found.
        string? inputName = request.InputId is { } inId
            ? (await _inputs.GetAsync(inId, ct))?.Name
            : null;
        return (items, inputName);
    }

    internal static ReportModel BuildModel(
        ReportRequest request, IReadOnlyList<ScheduleItem> items, string? inputName,
        Func<ScheduleItem, string?>? audioUrlFor = null,
        Func<ScheduleItem, (string Url, string ManifestUrl)?>? verifyFor = null,
        Func<ScheduleItem, bool>? verifyWaiting = null,
        Func<ScheduleItem, string?>? thumbFor = null)
    {
        int total = items.Count;
        // Result is dereferenced without a check, so an item with a null Result throws here.
        int Has(AuditStatus s) => items.Count(i => i.Result!.Status == s);

        int played = Has(AuditStatus.Aired);
        // NoRecording and Error are excluded from the denominator. For example, 10 items with 6
        // aired and 2 without recording give 6/8, shown as 75 %. With no conclusive items the
        // percentage shows a dash.
        int conclusive = items.Count(i => i.Result!.Status is not (AuditStatus.NoRecording or AuditStatus.Error));

        // There are three formats: a 24 h window with times, a single day written out in full, or
        // a date range.
        string period = request.IsWindow
            ? request.StartLocal!.Value.ToString("dd/MM/yyyy HH:mm", PtBr) + " a " + request.EndLocal!.Value.ToString("dd/MM/yyyy HH:mm", PtBr)
            : request.From == request.To
                ? request.From.ToString("dddd, dd 'de' MMMM 'de' yyyy", PtBr)
                : request.From.ToString("dd/MM/yyyy", PtBr) + " a " + request.To.ToString("dd/MM/yyyy", PtBr);

        var filters = new List<string>();
        if (request.IsWindow) filters.Add("Ciclo de 24 h (relatório automático)");
        if (inputName is not null) filters.Add($"Entrada: {inputName}");
        if (!string.IsNullOrEmpty(request.Advertiser)) filters.Add($"Anunciante: {request.Advertiser}");

        // Statuses follows StatusInfo order. The Where index lines up with StatusInfo because
        // Select keeps order. Aired and NotAired are always listed, even at zero, and the other
        // statuses appear only when they occur. Days groups items by their local scheduled date
        // and sorts the days ascending. Rows keep the order of the loaded items.
        return new ReportModel
        {
            Period = Capitalize(period),
            Filters = filters.Count == 0 ? "Todas as entradas e anunciantes" : string.Join(" · ", filters),
            GeneratedAt = DateTime.Now.ToString("dd/MM/yyyy HH:mm", PtBr),

            Total = total,
            AiredPercent = conclusive == 0 ? "—" : ((double)played / conclusive).ToString("P0", PtBr),

            Statuses = StatusInfo
                .Select(s => new StatusCountModel(s.Label, s.Css, Has(s.Status)))
                .Where((s, index) => s.Count > 0 || StatusInfo[index].Status is AuditStatus.Aired or AuditStatus.NotAired)
                .ToList(),

            ByInput = Breakdown(items, i => i.AudioInput?.Name ?? "?"),
            ByAdvertiser = Breakdown(items, i => string.IsNullOrEmpty(i.Spot?.Advertiser) ? "(sem anunciante)" : i.Spot.Advertiser!),

            Days = items
                .GroupBy(i => DateOnly.FromDateTime(i.ScheduledUtc.ToLocalTime()))
                .OrderBy(g => g.Key)
                .Select(g => new DayModel(
                    Capitalize(g.Key.ToString("dddd, dd/MM/yyyy", PtBr)),
                    g.Select(i =>
                    {
                        // Row builds the fixed columns, and the optional callbacks then fill the
                        // links. A callback that was not supplied leaves its field null.
                        var row = Row(i) with { AudioUrl = audioUrlFor?.Invoke(i) };
                        row.VerifyUrl = verifyFor?.Invoke(i)?.Url;
                        // verifyFor is called a second time here, so it runs twice per row.
                        row.QrUrl = verifyFor?.Invoke(i)?.ManifestUrl;
                        // Rows with no callback are treated as not waiting.
                        row.VerifyWaiting = verifyWaiting?.Invoke(i) ?? false;
                        row.ThumbUrl = thumbFor?.Invoke(i);
                        return row;
                    })
                    .ToList()))
                .ToList(),
        };
    }

    /// <summary>
    /// Groups are sorted case-insensitively under the current culture. The columns are total,
    /// aired, warning (off schedule, partial, below minimum), not aired, and no recording or error.
    /// </summary>
    static List<BreakdownModel> Breakdown(
        IReadOnlyList<ScheduleItem> items, Func<ScheduleItem, string> key)
        => items.GroupBy(key)
            .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new BreakdownModel(
                g.Key,
                g.Count(),
                g.Count(i => i.Result!.Status == AuditStatus.Aired),
                g.Count(i => i.Result!.Status is AuditStatus.OffSchedule or AuditStatus.Partial or AuditStatus.BelowMinimum),
                g.Count(i => i.Result!.Status == AuditStatus.NotAired),
                g.Count(i => i.Result!.Status is AuditStatus.NoRecording or AuditStatus.Error)))
            .ToList();

    static RowModel Row(ScheduleItem i)
    {
        var r = i.Result!;
        // First throws if a status has no entry in StatusInfo.
        var s = StatusInfo.First(x => x.Status == r.Status);

        // Positive values and zero get a plus sign, and negative values use the Unicode minus
        // sign. The value is formatted with no decimals, e.g. 0 becomes "+0 s" and -3 becomes "−3
        // s".
        string? offset = r.OffsetSeconds is { } o
            ? $"{(o >= 0 ? "+" : "−")}{Math.Abs(o).ToString("0", PtBr)} s"
            : null;

        return new RowModel(
            Scheduled: i.ScheduledUtc.ToLocalTime().ToString("HH:mm:ss", PtBr),
            Detected: r.DetectedUtc?.ToLocalTime().ToString("HH:mm:ss", PtBr) ?? "—",
            Offset: offset ?? "—",
            Input: i.AudioInput?.Name ?? "",
            Spot: i.Spot?.Name ?? "",
            Code: i.Spot?.Code ?? "",
            Advertiser: i.Spot?.Advertiser ?? "",
            Status: s.Label,
            Css: s.Css,
            Coverage: r.Coverage?.ToString("P0", PtBr) ?? "—",
            Message: r.Message ?? "",
            Transcript: r.Transcript)
        {
            Open = i.Source == ScheduleSource.Open,
            LiveRead = i.Spot?.IsLiveRead == true,
        };
    }

    /// <summary>
    /// pt-BR day and month names come out in lowercase, e.g. "segunda-feira", so the first letter
    /// is raised. An empty string is returned unchanged.
    /// </summary>
    static string Capitalize(string s)
        => s.Length == 0 ? s : char.ToUpper(s[0], PtBr) + s[1..];

    // ========== HELPERS DE TEMPLATE ==========

    // Scriban chama essas funções do template.
    internal static string Marked(string text)
        => Escape(text).Replace('\u0002'.ToString(), "<mark>").Replace('\u0003'.ToString(), "</mark>");

    /// <summary>
    /// A null input becomes an empty string. The ampersand is replaced first so that the entities
    /// added afterwards are not escaped again.
    /// </summary>
    internal static string Escape(string? text)
        => text is null
            ? ""
            : text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                .Replace("\"", "&quot;").Replace("'", "&#39;");

    /// <summary>
    /// This order sets the order of the status summary. Row relies on it to map each status to its
    /// label and CSS class.
    /// </summary>
    public static readonly IReadOnlyList<(AuditStatus Status, string Label, string Css)> StatusInfo =
    [
        (AuditStatus.Aired, "Veiculado", "ok"),
        (AuditStatus.OffSchedule, "Fora do horário", "warn"),
        (AuditStatus.Partial, "Parcial", "warn"),
        (AuditStatus.BelowMinimum, "Abaixo do mínimo", "warn"),
        (AuditStatus.NotAired, "Não veiculado", "error"),
        (AuditStatus.NoRecording, "Sem gravação", "idle"),
        (AuditStatus.Error, "Erro", "error"),
    ];

    static Template LoadTemplate()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // The resource name is fixed, and a missing resource fails on the first render.
        using var stream = assembly.GetManifestResourceStream("JaltaBex.Reporting.report.sbn-html")
            ?? throw new InvalidOperationException("Template do relatório não encontrado.");
        using var reader = new StreamReader(stream);
        var template = Template.Parse(reader.ReadToEnd());
        // Parse errors are joined into a single exception message instead of rendering a broken
        // template.
        if (template.HasErrors)
            throw new InvalidOperationException("Template inválido: " +
                string.Join("; ", template.Messages));
        return template;
    }
}
