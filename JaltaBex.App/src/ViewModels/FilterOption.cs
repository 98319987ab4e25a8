using JaltaBex.Core.Entities;

namespace JaltaBex.App.ViewModels;

/// <summary>Opção do seletor de status da tela de auditoria.</summary>
public record FilterOption(string Label, AuditStatus[] Statuses);
