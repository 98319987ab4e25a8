namespace JaltaBex.Transcription;

/// <summary>Uma frase do trecho transcrito, com o intervalo <b>dentro do trecho</b>.</summary>
public record TranscribedPhrase(TimeSpan Start, TimeSpan End, string Text);
