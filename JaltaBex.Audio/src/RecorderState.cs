namespace JaltaBex.Audio;

/// <summary>
/// Estado de um <see cref="InputRecorder"/>: parado, iniciando (abrindo o dispositivo ou o stream),
/// gravando, gravando sem sinal (silêncio por mais de 10 s), em erro (aguardando nova tentativa) ou
/// fora da faixa de gravação.
/// </summary>
public enum RecorderState
{
    Stopped = 0,
    Starting = 1,
    Recording = 2,
    NoSignal = 3,
    Error = 4,
    OutOfWindow = 5,
}
