namespace JaltaBex.Core;

/// <summary>
/// Leitura do relógio de referência: desvio medido contra um servidor de hora e o tempo de ida e volta.
/// </summary>
public sealed record ClockReading(
    string Server,
    TimeSpan Offset,
    TimeSpan RoundTrip,
    DateTime CheckedUtc)
{
    // Desvio a partir do qual o relógio é considerado fora.
    public static readonly TimeSpan Tolerance = TimeSpan.FromSeconds(2);

    public bool IsOff => Offset.Duration() >= Tolerance;

    public string Describe()
    {
        var gap = Offset.Duration();
        var magnitude = gap.TotalSeconds < 60
            ? $"{gap.TotalSeconds:0.0} s"
            : gap.TotalHours < 1
                ? $"{(int)gap.TotalMinutes} min {gap.Seconds} s"
                : $"{(int)gap.TotalHours} h {gap.Minutes} min";

        return IsOff ? (Offset > TimeSpan.Zero ? "adiantado " : "atrasado ") + magnitude
                     : $"certo ({(Offset >= TimeSpan.Zero ? "+" : "−")}{gap.TotalSeconds:0.0} s)";
    }
}
