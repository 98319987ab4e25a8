using System.Globalization;
using System.Text.RegularExpressions;
using Scriban.Runtime;

namespace JaltaBex.Reporting;

/// <summary>Um relatório já publicado no destino, identificado pelo nome da pasta.</summary>
public sealed record PublishedReport(
    string Folder,
    DateOnly From,
    DateOnly To,
    string? Advertiser,
    DateTime GeneratedLocal);

/// <summary>
/// Lê os relatórios publicados (pelo nome da pasta, que o ReportPublisher gera) e
/// monta o index.html que mostra todos eles, por data e por anunciante. Assim o
/// cliente abre um link e escolhe — não precisa procurar pasta por pasta.
/// </summary>
public static partial class ReportIndex
{
    // auditoria_aaaaMMdd[-aaaaMMdd]_anunciante_aaaaMMdd-HHmmss
    [GeneratedRegex(@"^auditoria_(?<from>\d{8})(?:-(?<to>\d{8}))?(?:_(?<adv>.+?))?_(?<stamp>\d{8}-\d{6})$")]
    private static partial Regex FolderPattern();

    /// <summary>
    /// Returns null for any folder whose name does not fit the pattern or holds an impossible date,
    /// so stray folders are ignored rather than failing the index.
    /// </summary>
    public static PublishedReport? Parse(string folder)
    {
        var m = FolderPattern().Match(folder);
        if (!m.Success) return null;

        DateOnly? Day(string s) =>
            DateOnly.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? d : null;

        // null aqui só quer dizer "não é uma pasta de relatório".
        if (Day(m.Groups["from"].Value) is not { } from) return null;
        // A single-date name means a one-day report, so To equals From.
        var to = m.Groups["to"].Success ? Day(m.Groups["to"].Value) : from;
        if (to is null) return null;

        // The stamp is read as local time with no zone, matching how the name was written.
        if (!DateTime.TryParseExact(m.Groups["stamp"].Value, "yyyyMMdd-HHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var stamp))
            return null;

        return new PublishedReport(
            folder, from, to.Value,
            m.Groups["adv"].Success ? m.Groups["adv"].Value : null,
            stamp);
    }

    public static async Task<string> RenderAsync(IEnumerable<string> folders,
        DateTime nowLocal, int retentionDays)
    {
        // Non-report folders drop out here, so Reports counts only parsed reports.
        var items = folders.Select(Parse).OfType<PublishedReport>().ToList();

        // Reports are grouped by the month and day of their start date, newest first; a period
        // crossing months appears only under the month it starts in.
        var months = items
            .GroupBy(r => new DateOnly(r.From.Year, r.From.Month, 1))
            .OrderByDescending(g => g.Key)
            .Select(month => new
            {
                Month = Capitalize(month.Key.ToString("MMMM 'de' yyyy", PtBr)),
                Days = month.GroupBy(r => r.From).OrderByDescending(g => g.Key)
                    .Select(day => new
                    {
                        Day = Capitalize(day.Key.ToString("dddd, dd/MM/yyyy", PtBr)),
                        Reports = day.OrderByDescending(r => r.GeneratedLocal)
                            .Select(r => new
                            {
                                Link = Uri.EscapeDataString(r.Folder) + "/index.html",
                                Range = r.From == r.To
                                    ? "Relatório do dia"
                                    : $"Período {r.From.ToString("dd/MM", PtBr)} a {r.To.ToString("dd/MM/yyyy", PtBr)}",
                                Advertiser = r.Advertiser?.Replace('_', ' '),
                                Generated = r.GeneratedLocal.ToString("dd/MM/yyyy HH:mm", PtBr)
                            }).ToList()
                    }).ToList()
            })
            .ToList();

        // MemberRenamer identidade: o template enxerga os nomes do modelo como
        // estão (Months, Link, Range...), sem a conversão padrão do Scriban.
        var context = new Scriban.TemplateContext { MemberRenamer = m => m.Name };
        var model = new Scriban.Runtime.ScriptObject();
        model.Import(new
            {
                Months = months, Reports = items.Count,
                Now = nowLocal.ToString("dd/MM/yyyy HH:mm", PtBr),
                Retention = retentionDays
            }, null, m => m.Name);
        // Exposes the escaping helper to the template as "esc".
        model.Import("esc", (Func<string, string>)ReportService.Escape);
        context.PushGlobal(model);

        return await IndexTemplate.Value.RenderAsync(context);
    }

    /// <summary>pt-BR formata mês e dia da semana em minúsculo; aqui capitalizamos o início.</summary>
    private static string Capitalize(string s) =>
        s.Length == 0 ? s : char.ToUpper(s[0], PtBr) + s[1..];

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// The template is parsed once, on first render, and reused afterwards.
    /// </summary>
    private static readonly Lazy<Scriban.Template> IndexTemplate = new(LoadTemplate);

    private static Scriban.Template LoadTemplate()
    {
        // The resource name must match the embedded file's namespace and name exactly, or loading
        // fails with this error.
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                               .GetManifestResourceStream("JaltaBex.Reporting.report-index.sbn-html")
                           ?? throw new InvalidOperationException("Template do índice não encontrado.");
        using var reader = new StreamReader(stream);
        var parsed = Scriban.Template.Parse(reader.ReadToEnd());
        return parsed.HasErrors
            ? throw new InvalidOperationException("Template inválido: " +
                                                  string.Join("; ", parsed.Messages))
            : parsed;
    }
}
