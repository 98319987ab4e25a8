using JaltaBex.Core.Entities;

namespace JaltaBex.Reporting;

/// <summary>
/// Uma linha da execução de um ponto, já traduzida para o que o relatório mostra.
/// Carrega o rótulo (exato, parcial ou fora do ar) e a cobertura — assim, a decisão
/// do enquadramento não se repete a cada formato.
/// </summary>
public sealed record SpotReportRow(
    DateTime ScheduledLocal,
    bool Open,
    string Scheduled,
    string Detected,
    string Offset,
    string Status,
    string Css,
    string Coverage,
    string Message)
{
    public string? Spoken { get; init; }

    public string? ThumbPath { get; init; }
}

/// <summary>Contagem por situação de um ponto, e a % de permanência sobre o que se esperava.</summary>
public sealed record SpotReportTotals(int Total, int Aired, int Irregular, int NotAired, int Inconclusive)
{
    /// <summary>
    /// Inconclusive spots are left out of the base, so Total 10, Aired 6, Inconclusive 2 gives 6/8
    /// = 0.75, a fraction rather than a percentage. It is null when the list is empty or every spot
    /// is inconclusive.
    /// </summary>
    public double? Compliance
        => Total - Inconclusive == 0 ? null : (double)Aired / (Total - Inconclusive);

    public static SpotReportTotals Of(IEnumerable<AuditStatus> statuses)
    {
        // The input is materialized so that it is enumerated only once across the five counts.
        var list = statuses.ToList();
        return new(
            list.Count,
            list.Count(s => s == AuditStatus.Aired),
            list.Count(s => s is AuditStatus.Partial or AuditStatus.BelowMinimum or AuditStatus.OffSchedule),
            list.Count(s => s == AuditStatus.NotAired),
            list.Count(s => s is AuditStatus.NoRecording or AuditStatus.Error));
    }
}

/// <summary>
/// Um ponto do relatório: a inserção prevista contra o que o áudio registrou, som a
/// som. É esta matéria que o Excel, o log e o PDF do ponto apresentam.
/// </summary>
public sealed record SpotReportSection(
    int SpotId,
    string Name,
    string? Code,
    string? Advertiser,
    string? InputName,
    double DurationSeconds,
    SpotReportTotals Totals,
    IReadOnlyList<SpotReportRow> Rows)
{
    public bool LiveRead { get; init; }
}

/// <summary>Um relatório: os pontos pedidos, já reunidos em <see cref="SpotReportSection"/>.</summary>
public sealed record SpotReport(
    SpotReportRequest Request,
    string? Filters,
    SpotReportTotals Totals,
    IReadOnlyList<SpotReportSection> Sections,
    DateTime GeneratedLocal)
{
    /// <summary>
    /// This is the number of rows across all sections, not the number of sections.
    /// </summary>
    public int Rows => Sections.Sum(s => s.Rows.Count);
}
