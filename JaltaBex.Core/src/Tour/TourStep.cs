using System.Text.Json.Serialization;

namespace JaltaBex.Core.Tour;

/// <summary>Um passo de um roteiro do guia.</summary>
/// <param name="Titulo">Título do balão.</param>
/// <param name="Texto">Explicação do passo.</param>
/// <param name="Alvo">O <c>Tour.Id</c> do elemento marcado na tela; null = passo sem alvo.</param>
/// <param name="Acao">Ação que a tela executa antes do passo (abrir aba, abrir editor); null = nenhuma.</param>
/// <param name="Posicao">Lado preferido do balão: "abaixo" (padrão), "acima", "direita" ou "esquerda".</param>
public sealed record TourStep(
    [property: JsonPropertyName("titulo")] string Titulo,
    [property: JsonPropertyName("texto")] string Texto,
    [property: JsonPropertyName("alvo")] string? Alvo = null,
    [property: JsonPropertyName("acao")] string? Acao = null,
    [property: JsonPropertyName("posicao")] string Posicao = "abaixo");
