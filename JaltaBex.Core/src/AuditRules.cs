using JaltaBex.Core.Entities;

namespace JaltaBex.Core;

/// <summary>
/// Regras de auditoria de veiculação (independentes de banco, testáveis).
///
/// Tolerância de ±2 min entre o que rolou e o que foi contratado.
/// O comprovante de veiculação diz <i>quando o spot entrou, não quanto dele foi gravado</i>.
/// Por isso a cobertura é uma medida separada da pontualidade:
///   - sem offset, sem cobertura ou cobertura &lt; 20% → não veiculou (ou sem gravação, se a gravação cobriu pouco do intervalo)
///   - cobertura &lt; 90% → parcial
///   - offset &gt; tolerância → adiantado/atrasado
///   - caso contrário → veiculou
/// </summary>
public static class AuditRules
{
    public const int DefaultToleranceSeconds = 120;

    /// <summary>Cobertura mínima para "veiculou".</summary>
    public const double FullCoverage = 0.90;

    /// <summary>Abaixo disto o spot não conta como veiculado.</summary>
    public const double MinCoverage = 0.20;

    /// <summary>Margem somada a cada lado da janela estrita para formar a janela estendida.</summary>
    public static readonly TimeSpan OffScheduleMargin = TimeSpan.FromMinutes(5);

    /// <summary>
    /// O catálogo de gravações só avança quando abre um segmento novo. Aguardar antes da leitura
    /// evita dizer «sem gravação» por atraso, não por falha real.
    /// </summary>
    public static readonly TimeSpan SegmentSettleDelay = TimeSpan.FromSeconds(75);

    /// <summary>
    /// Fração mínima do intervalo coberta pela gravação para julgar a ausência do spot como
    /// «não veiculou» em vez de «sem gravação».
    /// </summary>
    public const double MinRecordedFraction = 0.8;

    public static TimeSpan Tolerance(ScheduleItem item) => TimeSpan.FromSeconds(item.ToleranceSeconds);

    /// <summary>
    /// Janela estrita [scheduled − tol, scheduled + duração + tol].
    /// Usamos o scheduled como referência porque é o que foi contratado.
    /// </summary>
    public static (DateTime From, DateTime To) StrictWindow(ScheduleItem item, double spotSeconds)
    {
        var tol = Tolerance(item);
        return (item.ScheduledUtc - tol, item.ScheduledUtc + TimeSpan.FromSeconds(spotSeconds) + tol);
    }

    /// <summary>
    /// Janela estrita estendida por <see cref="OffScheduleMargin"/> de cada lado.
    /// </summary>
    public static (DateTime From, DateTime To) ExtendedWindow(ScheduleItem item, double spotSeconds)
    {
        var (from, to) = StrictWindow(item, spotSeconds);
        return (from - OffScheduleMargin, to + OffScheduleMargin);
    }

    /// <summary>Instante em que já dá para checar a janela estrita.</summary>
    public static DateTime FirstCheckUtc(ScheduleItem item, double spotSeconds) =>
        StrictWindow(item, spotSeconds).To + SegmentSettleDelay;

    /// <summary>Instante em que já dá para checar a janela estendida.</summary>
    public static DateTime FinalCheckUtc(ScheduleItem item, double spotSeconds) =>
        ExtendedWindow(item, spotSeconds).To + SegmentSettleDelay;

    public static AuditStatus Classify(double? offsetSeconds, double? coverage, int toleranceSeconds, double recordedFraction)
    {
        if (offsetSeconds is null || coverage is null || coverage < MinCoverage)
            return recordedFraction >= MinRecordedFraction
                ? AuditStatus.NotAired : AuditStatus.NoRecording;
        if (coverage is not null && coverage < FullCoverage)
            return AuditStatus.Partial;
        if (Math.Abs(offsetSeconds!.Value) > toleranceSeconds)
            return AuditStatus.OffSchedule;
        return AuditStatus.Aired;
    }
}
