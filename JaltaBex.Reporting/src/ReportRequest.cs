namespace JaltaBex.Reporting;

/// <summary>
/// Parametros da geracao de relatorio que vao para os templates de email.
/// Independente do formato (XLSX/XML/JSON/PDF), o conteudo final e o email
/// renderizado por Scriban — entao os mesmos nomes de propriedade aqui
/// alimentam o contexto do template ({{ from }}, {{ advertiser }}, etc).
/// </summary>
/// <param name="From">Inicio do periodo de auditoria.</param>
/// <param name="To">Fim do periodo de auditoria (inclusivo, ate fim do dia).</param>
/// <param name="InputId">Input especifico, ou null pra todos os inputs ativos.</param>
/// <param name="Advertiser">Filtro opcional de anunciante.</param>
public record ReportRequest(
    DateOnly From,
    DateOnly To,
    int? InputId = null,
    string? Advertiser = null,
    DateTime? StartLocal = null,
    DateTime? EndLocal = null)
{
    /// <summary>Janela exata (início e fim locais) em vez de dias inteiros: o ciclo de 24 h do envio automático.</summary>
    public bool IsWindow => StartLocal is not null && EndLocal is not null;

    /// <summary>
    /// Ciclo padrao: janela de 24h que termina em <paramref name="endLocal"/>.
    /// End=endLocal; Start=end-24h. From/To ficam no dia civil de
    /// <paramref name="endLocal"/>.
    /// </summary>
    public static ReportRequest Cycle(DateTime endLocal)
    {
        // From and To both take the calendar day of endLocal, so a cycle ending at 06:00 on the
        // 10th reports From=To=10th even though its window starts at 06:00 on the 9th.
        var date = DateOnly.FromDateTime(endLocal);
        // Start is endLocal.AddHours(-24), which keeps the same DateTimeKind and never crosses
        // into From/To, so the exact window and the day range can differ.
        return new ReportRequest(date, date, StartLocal: endLocal.AddHours(-24), EndLocal: endLocal);
    }
}
