namespace JaltaBex.Core.LiveRead;

/// <summary>
/// Uma janela da transcrição em que o testemunhal foi encontrado, no todo ou em parte.
/// </summary>
/// <param name="StartUtc">Início da primeira frase com item encontrado.</param>
/// <param name="EndUtc">Fim da última frase com item encontrado.</param>
/// <param name="Found">Índices, na lista de itens, dos itens encontrados, em ordem crescente.</param>
/// <param name="Missing">Índices dos itens que não foram ditos na janela, em ordem crescente.</param>
/// <param name="Coverage">Itens encontrados sobre o total de itens, de 0 a 1.</param>
/// <param name="Confidence">Média, por item encontrado, da melhor pontuação de semelhança, de 0 a 1 (3 casas).</param>
/// <param name="Excerpt">As frases da janela, com os trechos encontrados entre <see cref="LiveReadMatcher.MarkStart"/> e <see cref="LiveReadMatcher.MarkEnd"/>.</param>
/// <param name="ScriptAdherence">Fração do roteiro corroborada pelo que foi ouvido; null sem roteiro.</param>
public sealed record LiveReadMatch(
    DateTime StartUtc,
    DateTime EndUtc,
    IReadOnlyList<int> Found,
    IReadOnlyList<int> Missing,
    double Coverage,
    double Confidence,
    string Excerpt,
    double? ScriptAdherence)
{
    /// <summary>Todos os itens foram ditos na janela.</summary>
    public bool IsComplete => Missing.Count == 0;
}
