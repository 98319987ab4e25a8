namespace JaltaBex.Data;

/// <summary>
/// Resultado da exclusão de programação: quantas linhas saíram e quantas foram mantidas.
/// </summary>
public record ScheduleDeleteResult(int Deleted, int Kept);
