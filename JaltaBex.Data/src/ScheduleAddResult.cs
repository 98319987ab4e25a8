namespace JaltaBex.Data;

/// <summary>
/// Resultado da adição de programação: quantas linhas foram criadas e quantas foram puladas.
/// </summary>
public record ScheduleAddResult(int Created, int Skipped);
