/*
 * Holds the values that the report template reads when it renders a report.
 * ReportService.BuildModel fills it, and IndexLink is set afterwards because it is the only
 * settable property.
 */
namespace JaltaBex.Reporting;

/// <summary>Estruturas de apresentação usadas pelos templates.</summary>
internal sealed class ReportModel
{
    public string Period { get; init; } = "";
    public string Filters { get; init; } = "";
    public string GeneratedAt { get; init; } = "";
    public int Total { get; init; }
    public string AiredPercent { get; init; } = "";
    public List<StatusCountModel> Statuses { get; init; } = [];
    public List<BreakdownModel> ByInput { get; init; } = [];
    public List<BreakdownModel> ByAdvertiser { get; init; } = [];
    public List<DayModel> Days { get; init; } = [];
    public string? IndexLink { get; set; }
    /// <summary>
    /// This is true when at least one row on any day has an audio link. With no days it is false.
    /// </summary>
    public bool HasAudio => Days.Any(d => d.Rows.Any(r => r.AudioUrl is not null));
}

/// <summary>Resumo estatístico.</summary>
internal sealed record StatusCountModel(string Label, string Css, int Count);
