/*
 * Immutable response shape for one scheduled entry and its audit outcome, with paired code and
 * label fields like those ApiCodes returns.
 */
namespace JaltaBex.Api;

/// <summary>
/// Tipo defaults to "gravado" and Falado to null, so callers may omit both.
/// </summary>
public sealed record ResultadoResposta(
    long Id,
    string Entrada,
    string Spot,
    string SpotNome,
    string Anunciante,
    DateTimeOffset Previsto,
    string Origem,
    string Situacao,
    string SituacaoTexto,
    DateTimeOffset? Detectado,
    double? DesvioSegundos,
    double? Cobertura,
    double? Confianca,
    string Mensagem,
    string Tipo = "gravado",
    string? Falado = null);
