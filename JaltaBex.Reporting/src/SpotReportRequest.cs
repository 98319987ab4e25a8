namespace JaltaBex.Reporting;

/// <summary>
/// Parâmetros do relatório por spot: período (dias locais, inclusivos), entrada, anunciante e os
/// spots escolhidos (<c>null</c> ou vazio = todos).
/// </summary>
public sealed record SpotReportRequest(
    DateOnly From,
    DateOnly To,
    int? InputId = null,
    string? Advertiser = null,
    IReadOnlyList<int>? SpotIds = null);
