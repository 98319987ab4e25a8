/*
 * Wraps one schedule item as a read-only audit list row. Times are shown in local time, and
 * percentages use pt-BR formatting with no decimals. Missing results show a dash or a fixed text
 * instead of a value.
 */
using System.Globalization;
using JaltaBex.Core.Entities;
using JaltaBex.Matching;

namespace JaltaBex.App.ViewModels;

/// <summary>
/// Uma entrada da lista de resultados da auditoria: a exigência e o que
/// aconteceu com ela.
/// </summary>
public class AuditRowViewModel
{
    /// <summary>
    /// The status label and kind are computed once here from the current UTC time, so they do not
    /// change as time passes until the row is rebuilt.
    /// </summary>
    public AuditRowViewModel(ScheduleItem item)
    {
        Item = item;
        (StatusLabel, StatusKind) = StatusText.For(item, DateTime.UtcNow);
    }

    public ScheduleItem Item { get; }
    public AuditResult Result => Item.Result;

    public string Time => Item.ScheduledUtc.ToLocalTime().ToString("HH:mm:ss");
    public string SpotName => Item.Spot?.Name ?? "";
    public string SpotCode => Item.Spot?.Code ?? "";
    public string Advertiser => Item.Spot?.Advertiser ?? "";
    public string InputName => Item.AudioInput?.Name ?? "";

    /// <summary>Rótulo e tipo do estado, calculados na criação da linha.</summary>
    public string StatusLabel { get; }
    public string StatusKind { get; }

    /// <summary>
    /// A null offset shows a dash; otherwise the engine's own offset format is used.
    /// </summary>
    public string Offset => Result.OffsetSeconds is { } o ? AuditEngine.FormatOffset(o) : "—";
    public string Coverage => Result.Coverage is { } c ? c.ToString("P0", PtBr) : "—";
    /// <summary>
    /// With P0, a confidence of 0.853 rounds to 85 percent.
    /// </summary>
    public string Confidence => Result.Confidence is { } k ? k.ToString("P0", PtBr) : "—";
    public string Detected =>
        Result.DetectedUtc?.ToLocalTime().ToString("HH:mm:ss") ?? "Não detectado";
    /// <summary>
    /// Open items have no schedule time, so their ScheduledUtc is never shown.
    /// </summary>
    public string Scheduled =>
        IsOpen ? "Indeterminado (sem horário)" : Item.ScheduledUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");
    public string Tolerance => IsOpen ? "—" : $"± {Item.ToleranceSeconds} s";

    /// <summary>Fração gravada do anúncio, em porcentagem.</summary>
    public string Recorded => Result.RecordedFraction.ToString("P0", PtBr);
    public string AuditedAt => Result.AuditedUtc.ToLocalTime().ToString("dd/MM HH:mm:ss");
    public string Message => Result.Message ?? "";

    /// <summary>
    /// Reaudit is offered only for NotAired or Partial results on items that have a scheduled time.
    /// </summary>
    public bool CanReaudit =>
        (Result.Status is AuditStatus.NotAired or AuditStatus.Partial) && !IsOpen;

    public bool IsOpen => Item.Source == ScheduleSource.Open;

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
}
