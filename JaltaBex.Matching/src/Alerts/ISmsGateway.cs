using JaltaBex.Core.Alerts;
using JaltaBex.Core.Entities;

namespace JaltaBex.Matching.Alerts;

/// <summary>
/// Interface Gateway SMS. Implementações: SmsDevGateway (api.smsdev.com.br, JSON REST).
/// Para adicionar outro provedor (Twilio, mock): crie outra classe implementando esta interface.
/// </summary>
public interface ISmsGateway
{
    /// <summary>
    /// Ok is true only when the provider answered "OK" and returned an id; ProviderId is the value
    /// later passed to StatusAsync.
    /// </summary>
    Task<SmsSendResult> SendAsync(SmsConfig config, string phone, string text, string refer, CancellationToken ct);
    /// <summary>
    /// Results may be fewer than the ids passed, since non-numeric ids are dropped; match them by
    /// ProviderId, not by position.
    /// </summary>
    Task<IReadOnlyList<SmsDeliveryResult>> StatusAsync(SmsConfig config, IReadOnlyList<string> providerIds, CancellationToken ct);
    Task<int?> BalanceAsync(SmsConfig config, CancellationToken ct);
}

/// <summary>Resultado síncrono do envio (resposta imediata).</summary>
public sealed record SmsSendResult(bool Ok, string? ProviderId, string? Description);

/// <summary>Status deduzido da descrição do provedor (mapeamento para o enum canônico).</summary>
public sealed record SmsDeliveryResult(string ProviderId, SmsStatus? Status, string? Description, string? Carrier);

/// <summary>Fonte da configuração SMS (arquivo hospedado no site da Mídia Auditor).</summary>
public interface ISmsConfigSource
{
    /// <summary>
    /// Returns null when the configuration could not be fetched or parsed; callers must handle that
    /// case.
    /// </summary>
    Task<SmsConfig?> GetAsync(CancellationToken ct);
}
