using JaltaBex.Core.Entities;


namespace JaltaBex.Data;


/// <summary>Uma fonte e onde outros passos a usam.</summary>
public record StreamSourceSummary(StreamSource Source, IReadOnlyList<string> UsedBy);
