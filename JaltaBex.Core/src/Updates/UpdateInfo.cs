using System.Text.Json.Serialization;

namespace JaltaBex.Core.Updates;

/// <summary>Uma versão publicada, como o manifesto assinado (<c>jaltabex.json</c>) a descreve.</summary>
/// <param name="Versao">Versão, "1.4.2".</param>
/// <param name="Data">Dia da publicação.</param>
/// <param name="Instalador">Nome do arquivo do instalador na pasta de downloads.</param>
/// <param name="Tamanho">Tamanho do instalador em bytes.</param>
/// <param name="Sha256">SHA-256 do instalador, em hexadecimal minúsculo.</param>
/// <param name="Novidades">O que mudou, uma linha por item.</param>
public sealed record UpdateInfo(
    [property: JsonPropertyName("versao")] string Versao,
    [property: JsonPropertyName("data")] DateOnly Data,
    [property: JsonPropertyName("instalador")] string Instalador,
    [property: JsonPropertyName("tamanho")] long Tamanho,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("novidades")] IReadOnlyList<string> Novidades);
