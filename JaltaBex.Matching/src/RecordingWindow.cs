namespace JaltaBex.Matching;

/// <summary>
/// Áudio mono de um canal de entrada numa janela [StartUtc, StartUtc+Duration) + quais
/// segundos existem de facto (arquivo pode ter buracos). Segundos não gravados ficam
/// com silêncio — ausência de detecção em buraco não vira erro.
/// </summary>
public sealed class RecordingWindow
{
    private readonly bool[] _recordedSeconds;
    public RecordingWindow(float[] samples, DateTime startUtc, bool[] recordedSeconds, int sampleRate)
    {
        _recordedSeconds = recordedSeconds;
        Samples = samples;
        StartUtc = startUtc;
        SampleRate = sampleRate;
    }
    public float[] Samples { get; }
    public DateTime StartUtc { get; }
    public int SampleRate { get; }

    /// <summary>Fração gravada de [start,end) (segundos completos dentro da janela).</summary>
    public double RecordedFraction(DateTime startUtc, DateTime endUtc)
    {
        // Start is floored and end ceiled, so any partly covered second counts as a whole second;
        // both ends are clamped to the window's own seconds.
        var i0 = Math.Max(0, (int)Math.Floor((startUtc - StartUtc).TotalSeconds));
        var i1 = Math.Min(_recordedSeconds.Length, (int)Math.Ceiling((endUtc - StartUtc).TotalSeconds));
        // An empty range, or one lying wholly outside the window, gives 0 rather than dividing by
        // zero.
        if (i1 <= i0) return 0;
        var rec = 0; for (var i = i0; i < i1; i++) if (_recordedSeconds[i]) rec++;
        return (double)rec / (i1 - i0);
    }
}
