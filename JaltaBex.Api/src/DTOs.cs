/*
 * Immutable sealed records that hold response data for status, inputs, spots and import results;
 * they carry values only, with no shared state or required call order.
 */
namespace JaltaBex.Api;

public sealed record StatusResposta(string Produto, string Versao, bool Licenciado, string Computador, DateTimeOffset Hora);
public sealed record EntradaResposta(int Id, string Nome, string Pasta, bool Gravando);

/// <summary>
/// Tipo takes "gravado" when a caller omits it, and Proximo may be null.
/// </summary>
public sealed record SpotResposta(
    int Id, string Entrada, string Codigo, string Nome, string Anunciante, double DuracaoSegundos,
    int Horarios, int Auditados, DateTimeOffset? Proximo, int PeriodosIndeterminados,
    string Tipo = "gravado");

public sealed record ImportacaoResposta(
    bool Sucesso, int SpotsCriados, int SpotsAtualizados, int HorariosCriados, int HorariosIgnorados,
    int PeriodosCriados, IReadOnlyList<string> Erros);
