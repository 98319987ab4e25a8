namespace JaltaBex.Audio;

/// <summary>
/// Relógio de uma stream sem horário de chegada nos pacotes (YouTube): liga os tempos da stream
/// (segundos do FFmpeg) ao UTC. O primeiro tempo visto é ancorado no instante em que foi visto, e o
/// vídeo e as peças de áudio da mesma conexão usam o mesmo relógio, para ficarem alinhados.
/// </summary>
public sealed class StreamClock(TimeProvider? time = null)
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly Lock _lock = new();
    private double? _anchorSeconds;
    private DateTime _anchorUtc;

    /// <summary>
    /// O UTC do tempo <paramref name="streamSeconds"/> da stream. Na primeira chamada,
    /// <paramref name="observedSeconds"/> (o fim do trecho que acabou de fechar) vale agora.
    /// </summary>
    public DateTime ToUtc(double streamSeconds, double observedSeconds)
    {
        lock (_lock)
        {
            if (_anchorSeconds is null)
            {
                _anchorSeconds = observedSeconds;
                _anchorUtc = _time.GetUtcNow().UtcDateTime;
            }
            return _anchorUtc.AddSeconds(streamSeconds - _anchorSeconds.Value);
        }
    }
}
