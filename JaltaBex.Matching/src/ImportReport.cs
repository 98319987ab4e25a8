namespace JaltaBex.Matching;

/// <summary>
/// O que uma importação de grade fez — ou, com <see cref="Errors"/>, por que nada foi feito: a
/// importação é inteira ou nada.
/// </summary>
public sealed class ImportReport
{
    /// <summary>Os problemas do arquivo, um por linha, com o item a que se referem.</summary>
    public List<string> Errors { get; } = [];

    public bool Success => Errors.Count == 0;

    public int SpotsCreated { get; set; }
    public int SpotsUpdated { get; set; }
    public int ScheduleCreated { get; set; }

    /// <summary>Horários (e períodos idênticos) que já existiam para o spot e ficaram como estavam.</summary>
    public int ScheduleSkipped { get; set; }

    /// <summary>Períodos indeterminados criados.</summary>
    public int PeriodsCreated { get; set; }
}
