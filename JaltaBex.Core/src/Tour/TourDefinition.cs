using System.Text.Json.Serialization;

namespace JaltaBex.Core.Tour;

/// <summary>O roteiro de uma tela: seus passos, em ordem.</summary>
public sealed record TourDefinition([property: JsonPropertyName("passos")] IReadOnlyList<TourStep> Passos);
