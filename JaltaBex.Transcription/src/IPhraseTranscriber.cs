namespace JaltaBex.Transcription;

/// <summary>Transcrição de áudio em frases com o tempo de cada uma.</summary>
public interface IPhraseTranscriber
{
    /// <summary>Se o modelo escolhido nas Configurações está disponível.</summary>
    Task<bool> IsReadyAsync(CancellationToken ct = default);

    /// <summary>Transcreve áudio em PCM float 16 kHz mono, frase a frase.</summary>
    Task<IReadOnlyList<TranscribedPhrase>> TranscribePhrasesAsync(float[] samples, CancellationToken ct = default);
}
