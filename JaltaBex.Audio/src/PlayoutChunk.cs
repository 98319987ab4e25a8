namespace JaltaBex.Audio;

/// <summary>
/// Um buffer da reprodução: quantos quadros tem, o UTC em que começa e se houve underrun nele.
/// </summary>
public readonly record struct PlayoutChunk(int Frames, DateTime StartUtc, bool Underrun);
