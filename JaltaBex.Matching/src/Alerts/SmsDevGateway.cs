/*
 * Sends SMS, polls delivery status and reads the account balance by POSTing JSON to endpoint URLs
 * taken from a SmsConfig, and SmsConfigFromSite supplies that config by downloading it and caching
 * it for six hours. Every gateway call goes through PostAsync, which throws on a non-success HTTP
 * status. Str then reads string or numeric fields from the parsed reply, and MapStatus turns the
 * provider's status text into SmsStatus.
 */
using JaltaBex.Core.Alerts;
using JaltaBex.Core.Entities;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Text.Json;

namespace JaltaBex.Matching.Alerts;

/// <summary>
/// SMSDev Gateway — payload JSON POST com array de mensagens (bulk).
/// Endpoints configuráveis via `jaltabex-sms.json`.
/// </summary>
public sealed class SmsDevGateway : ISmsGateway
{
    /// <summary>
    /// A single static client is shared by every instance, and its 20-second timeout applies to
    /// every request.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(20),
    };

    public async Task<SmsSendResult> SendAsync(SmsConfig config, string phone, string text, string refer, CancellationToken ct)
    {
        // The body is a one-element array because the endpoint takes a bulk list of messages.
        var body = new[] { new { chave = config.Chave, tipo = config.Tipo, numero = phone, mensagem = text, refer } };
        using var doc = await PostAsync(config.Envio, body, ct);
        // The reply may be an array or a single object, so the first element is read when a
        // non-empty array comes back.
        var element = doc.RootElement.ValueKind == JsonValueKind.Array && doc.RootElement.GetArrayLength() > 0
            ? doc.RootElement[0]
            : doc.RootElement;
        var ok = Str(element, "situacao")?.Equals("OK", StringComparison.OrdinalIgnoreCase) == true;
        var id = Str(element, "id");
        // Ok needs both situacao equal to "OK" (any case) and an id; otherwise Ok is false, but
        // the id and description are still returned.
        return new SmsSendResult(ok && id is not null, id, Str(element, "descricao"));
    }

    public async Task<IReadOnlyList<SmsDeliveryResult>> StatusAsync(SmsConfig config, IReadOnlyList<string> providerIds, CancellationToken ct)
    {
        var results = new List<SmsDeliveryResult>();
        // Ids go out in batches of 50, so 120 ids make three requests of 50, 50 and 20.
        foreach (var chunk in providerIds.Chunk(50))
        {
            // Ids that do not parse as a positive long are dropped, and a batch left empty sends
            // no request.
            var ids = chunk.Select(id => long.TryParse(id, out var n) ? n : 0).Where(n => n > 0).ToArray();
            if (ids.Length == 0) continue;
            using var doc = await PostAsync(config.Situacao, new { chave = config.Chave, id = ids }, ct);
            var items = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().ToList() : [doc.RootElement];
            for (var i = 0; i < items.Count; i++)
            {
                // An item without an id takes the chunk entry at the same index; past the chunk's
                // end it is skipped.
                var id = Str(items[i], "id") ?? (i < chunk.Length ? chunk[i] : null);
                if (id is null) continue;
                var desc = Str(items[i], "descricao");
                results.Add(new SmsDeliveryResult(id, MapStatus(desc), desc, Str(items[i], "operadora")));
            }
        }
        return results;
    }

    public async Task<int?> BalanceAsync(SmsConfig config, CancellationToken ct)
    {
        using var doc = await PostAsync(config.Saldo, new { chave = config.Chave }, ct);
        // The balance may arrive as a string or a number; if it is missing or not an integer, the
        // result is null.
        var saldo = Str(doc.RootElement, "saldo_sms");
        return saldo is not null && int.TryParse(saldo, out var n) ? n : null;
    }

    /// <summary>Mapeia a descrição do status do provedor para o enum canônico.</summary>
    public static SmsStatus? MapStatus(string? description) => description?.Trim().ToUpperInvariant() switch
    {
        "FILA" => SmsStatus.Queued,
        "APROVACAO" => SmsStatus.Approval,
        "ENVIADA" => SmsStatus.Sent,
        "RECEBIDA" => SmsStatus.Delivered,
        "ERRO" => SmsStatus.Error,
        "CANCELADA" => SmsStatus.Canceled,
        "BLACKLIST" or "BLACK LIST" => SmsStatus.BlackList,
        _ => null,
    };

    /// <summary>
    /// The caller owns and disposes the returned JsonDocument.
    /// </summary>
    private static async Task<JsonDocument> PostAsync(string url, object body, CancellationToken ct)
    {
        using var response = await Http.PostAsJsonAsync(url, body, ct);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        return await JsonDocument.ParseAsync(stream, cancellationToken: ct);
    }

    /// <summary>
    /// Numbers come back as raw text, so 123 becomes "123"; other kinds, and elements that are not
    /// objects, give null.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p)
            ? p.ValueKind == JsonValueKind.String ? p.GetString() : p.ValueKind == JsonValueKind.Number ? p.GetRawText() : null
            : null;
}

/// <summary>
/// Lê a configuração SMS hospedada no site da Mídia Auditor (cache 6h). Falhou → null.
/// </summary>
public sealed class SmsConfigFromSite : ISmsConfigSource
{
    /// <summary>Arquivo de configuração hospedado no site.</summary>
    public const string Url = "https://site.example/alerta/jaltabex-sms.json";

    private static readonly TimeSpan CacheFor = TimeSpan.FromHours(6);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly ILogger<SmsConfigFromSite> _log;
    private readonly TimeProvider _time;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private (SmsConfig Config, DateTime Fetched)? _cached;

    public SmsConfigFromSite(ILogger<SmsConfigFromSite> log, TimeProvider? time = null)
    {
        _log = log;
        _time = time ?? TimeProvider.System;
    }

    public async Task<SmsConfig?> GetAsync(CancellationToken ct)
    {
        // The semaphore lets only one caller check or refresh the cache at a time, so waiting
        // callers see the fresh entry.
        await _lock.WaitAsync(ct);
        // Any failure inside the try, including cancellation during the download or a parse error,
        // is logged and returns null; the old cache is kept, and an expired one is retried on the
        // next call.
        try
        {
            // A config fetched at 10:00 UTC is reused until 16:00 UTC.
            if (_cached is { } c && _time.GetUtcNow().UtcDateTime - c.Fetched < CacheFor) return c.Config;
            var text = await Http.GetStringAsync(Url, ct);
            var config = SmsConfig.FromSiteJson(text);
            _cached = (config, _time.GetUtcNow().UtcDateTime);
            return config;
        }
        catch (Exception e) { _log.LogWarning(e, "SMS config fetch failed"); return null; }
        finally { _lock.Release(); }
    }
}
