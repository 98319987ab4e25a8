namespace JaltaBex.Audio;



/// <summary>Falha na saída de áudio.</summary>
public sealed class AudioOutputException(string message) : InvalidOperationException(message);
