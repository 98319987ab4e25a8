namespace JaltaBex.Data;

/// <summary>Uma opção para o filtro "Spot".</summary>
public record SpotOption(int Id, string Name, string? Code, string? Advertiser, string? InputName);
