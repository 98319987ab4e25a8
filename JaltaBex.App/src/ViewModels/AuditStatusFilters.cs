using JaltaBex.Core.Entities;

namespace JaltaBex.App.ViewModels;

/// <summary>As opções do seletor de status da auditoria; a primeira, sem status, mostra tudo.</summary>
public static class AuditStatusFilters
{
    public static IReadOnlyList<FilterOption> All { get; } =
    [
        new("Todos", []),
        new("Veiculados", [AuditStatus.Aired]),
        new("Fora do horário", [AuditStatus.OffSchedule]),
        new("Parciais e abaixo do mínimo", [AuditStatus.Partial, AuditStatus.BelowMinimum]),
        new("Não veiculados", [AuditStatus.NotAired]),
        new("Sem gravação", [AuditStatus.NoRecording]),
        new("Com erro", [AuditStatus.Error]),
    ];
}
