namespace JaltaBex.Transcription;

/// <summary>
/// O retrato da transcrição contínua numa passada: a situação, quantos minutos aguardam na
/// fila, o minuto mais antigo ainda pendente, o ritmo medido (segundos de processamento por
/// minuto de áudio), quantas emissoras estão marcadas e o último erro.
/// </summary>
public sealed record ContinuousStatus(
    ContinuousState State,
    int PendingMinutes,
    DateTime? OldestPendingUtc,
    double? SecondsPerAudioMinute,
    int InputCount,
    string? LastError)
{
    /// <summary>
    /// Quantas emissoras esta máquina transcreve em tempo real no ritmo medido: um minuto de
    /// relógio dá 60 s de processamento. Nulo enquanto o ritmo não foi medido.
    /// </summary>
    public double? EstimatedCapacity => SecondsPerAudioMinute is { } rate && rate > 0 ? 60 / rate : null;

    /// <summary>
    /// Se a fila diminui no ritmo medido e, se diminui, em quanto tempo zera. A cada minuto de
    /// relógio chegam <see cref="InputCount"/> minutos novos; só a sobra dos 60 s de
    /// processamento vence o que está pendente. Sem ritmo medido: acompanha, prazo desconhecido.
    /// </summary>
    public (bool CatchesUp, TimeSpan? DrainTime) CatchUp()
    {
        if (SecondsPerAudioMinute is not { } rate) return (true, null);
        var spare = 60 - InputCount * rate;
        if (spare <= 0) return (false, null);
        return (true, TimeSpan.FromMinutes(PendingMinutes * rate / spare));
    }
}
