using JaltaBex.Core.Entities;

namespace JaltaBex.App.ViewModels;

/// <summary>
/// Linha da grade de chaves. Agrupa o que a grade mostra de uma chave — nome, prefixo,
/// estado e detalhe — de modo que a view só faz binding, sem converter nada.
/// </summary>
public sealed class ApiKeyRow
{
    public ApiKeyRow(ApiKey key) => Key = key;

    public ApiKey Key { get; }
    public string Name => Key.Name;
    /// <summary>
    /// The ellipsis marks the prefix as only the start of the key.
    /// </summary>
    public string Prefix => Key.Prefix + "…";
    public bool IsActive => Key.IsActive;

    /// <summary>
    /// When inactive, the revocation date is read with RevokedUtc!.Value, so an inactive key is
    /// expected to carry a revocation time. Active keys show creation plus last use, or "ainda não
    /// usada" when LastUsedUtc is null.
    /// </summary>
    public string Detail => Key.IsActive
        ? $"Criada em {Key.CreatedUtc.ToLocalTime():dd/MM/yyyy}"
          + (Key.LastUsedUtc is { } used ? $" · último uso {used.ToLocalTime():dd/MM HH:mm}" : " · ainda não usada")
        : $"Revogada em {Key.RevokedUtc!.Value.ToLocalTime():dd/MM/yyyy HH:mm}";
}

/// <summary>
/// Linha do histórico de integrações, já na hora local e com a origem nomeada — para a grade
/// ser um mapeamento direto, sem conversor.
/// </summary>
public sealed class IntegrationLogRow
{
    public IntegrationLogRow(IntegrationLog log) => _log = log;
    private IntegrationLog _log;

    /// <summary>
    /// Stored in UTC and shown in local time.
    /// </summary>
    public string When => _log.WhenUtc.ToLocalTime().ToString("dd/MM HH:mm:ss");
    /// <summary>
    /// Any origin other than Api is shown as "Pasta".
    /// </summary>
    public string Origin => _log.Origin == IntegrationOrigin.Api ? "API" : "Pasta";
    public string Source => _log.Source;
    public string Action => _log.Action;
    public string Summary => _log.Summary;
    /// <summary>Liga a cor do chip/ícone ao estado — ok (entrada aceita) ou error (rejeitada ou falhou).</summary>
    public string Kind => _log.Success ? "ok" : "error";
}
