namespace JaltaBex.Core;

/// <summary>O relógio dos segmentos de gravação: cada arquivo leva o nome do minuto em que começa.</summary>
public static class SegmentClock
{
    /// <summary>O minuto inteiro de <paramref name="utc"/> (segundos e frações descartados), o que dá nome ao arquivo.</summary>
    public static DateTime SegmentMinute(DateTime utc) =>
        new(utc.Ticks - utc.Ticks % TimeSpan.TicksPerMinute, utc.Kind);
}
