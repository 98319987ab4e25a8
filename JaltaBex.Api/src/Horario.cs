/*
 * Declares three immutable positional records, with GradeResposta bundling a De–Ate date pair, a
 * list of HorarioResposta items and a list of PeriodoResposta items.
 */
namespace JaltaBex.Api;

public sealed record HorarioResposta(
    long Id,
    string Entrada,
    string Spot,
    string SpotNome,
    string? Anunciante,
    DateTimeOffset Previsto,
    string Origem,
    int ToleranciaSegundos,
    string Situacao,
    string SituacaoTexto);

public sealed record PeriodoResposta(
    int Id,
    string Entrada,
    string Spot,
    string SpotNome,
    DateOnly De,
    DateOnly Ate,
    string FaixaInicio,
    string FaixaFim,
    int? MinimoPorDia);

/// <summary>
/// Both lists are typed as IReadOnlyList, so code holding this record gets no add or remove members
/// through them.
/// </summary>
public sealed record GradeResposta(
    DateOnly De,
    DateOnly Ate,
    IReadOnlyList<HorarioResposta> Horarios,
    IReadOnlyList<PeriodoResposta> PeriodosIndeterminados);
