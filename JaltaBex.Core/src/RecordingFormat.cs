namespace JaltaBex.Core;

/// <summary>
/// Sample rates and bitrates a recording may use, and the rule tying them together. Lives in Core so
/// every part of the program agrees on what a file is made of without a UI dependency.
/// </summary>
public static class RecordingFormat
{
    public static readonly IReadOnlyList<int> SampleRates = [22050, 32000, 44100, 48000];

    /// <summary>Constant bitrates offered, in kbps.</summary>
    public static readonly IReadOnlyList<int> BitratesKbps = [32, 48, 64, 96, 128, 160, 192];

    /// <summary>
    /// 48 kbps at 22.05 kHz is the default.
    /// </summary>
    public const int DefaultSampleRate = 22050;
    public const int DefaultBitrateKbps = 48;

    /// <summary>
    /// Sample rates below 32 kHz are capped at 160 kbps, so an illegal pair is refused here rather than
    /// by the encoder.
    /// </summary>
    public static bool IsValid(int sampleRate, int bitrateKbps) =>
        SampleRates.Contains(sampleRate) && BitratesKbps.Contains(bitrateKbps) &&
        (sampleRate >= 32000 || bitrateKbps <= 160);

    /// <summary>Stereo only when asked for; anything else encodes one channel.</summary>
    public static int OutputChannels(ChannelMode mode) => mode == ChannelMode.Stereo ? 2 : 1;

    /// <summary>Storage estimate for one channel over a day.</summary>
    public static long BytesPerDay(int bitrateKbps) => bitrateKbps * 1000L / 8 * 86_400;
}
