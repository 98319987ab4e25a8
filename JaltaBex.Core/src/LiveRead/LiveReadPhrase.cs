namespace JaltaBex.Core.LiveRead;

/// <summary>
/// Uma frase da transcrição contínua, com o intervalo em que foi dita.
/// </summary>
/// <param name="StartUtc">Início da frase, em UTC.</param>
/// <param name="EndUtc">Fim da frase, em UTC; o matcher reparte esse intervalo entre as palavras.</param>
/// <param name="Text">O texto como o Whisper o escreveu; o trecho marcado é recortado dele.</param>
public sealed record LiveReadPhrase(DateTime StartUtc, DateTime EndUtc, string Text);
