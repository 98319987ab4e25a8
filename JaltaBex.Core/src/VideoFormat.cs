namespace JaltaBex.Core;

/// <summary>
/// O vídeo gravado: nomes dos modos, argumentos do encoder H.264 do FFmpeg, estimativa de espaço e
/// o corte da retenção do vídeo. Puro, sem relógio nem E/S.
/// </summary>
public static class VideoFormat
{
    public static string ModeName(VideoMode mode) => mode switch
    {
        VideoMode.Faithful => "fiel",
        VideoMode.Reduced720 => "reduzido 720p",
        VideoMode.Reduced480 => "reduzido 480p",
        _ => "desligado",
    };

    /// <summary>Taxa média (bits por segundo) de cada modo, para estimar o disco.</summary>
    private static long BitsPerSecond(VideoMode mode) => mode switch
    {
        VideoMode.Faithful => 3_000_000,
        VideoMode.Reduced720 => 1_500_000,
        VideoMode.Reduced480 => 800_000,
        _ => 0,
    };

    public static long BytesPerDay(VideoMode mode) => BitsPerSecond(mode) / 8 * 86_400;

    /// <summary>Bytes por dia medidos nos arquivos gravados; nulo com menos de uma hora gravada.</summary>
    public static long? MeasuredBytesPerDay(long bytes, TimeSpan recorded) =>
        recorded < TimeSpan.FromHours(1) ? null : (long)(bytes * (TimeSpan.FromDays(1) / recorded));

    /// <summary>Primeiro dia que guarda o vídeo; os anteriores perdem o vídeo (o áudio fica).</summary>
    public static DateOnly CutoffDate(DateOnly today, int videoRetentionDays) =>
        today.AddDays(-Math.Max(videoRetentionDays, 1));

    /// <summary>Argumentos de codificação do vídeo para o encoder H.264 do FFmpeg e o modo.</summary>
    public static IReadOnlyList<string> EncoderArguments(string encoder, VideoMode mode)
    {
        var args = new List<string> { "-c:v", encoder };
        int? height = mode switch { VideoMode.Reduced720 => 720, VideoMode.Reduced480 => 480, _ => null };
        if (height is { } h) args.AddRange(["-vf", $"scale=-2:'min({h},ih)'"]);
        args.AddRange(["-b:v", (BitsPerSecond(mode) / 1000) + "k", "-pix_fmt", "yuv420p", "-g", "60"]);
        return args;
    }

    /// <summary>Nome do encoder para o usuário.</summary>
    public static string EncoderName(string? encoder) => encoder switch
    {
        "h264_nvenc" => "NVIDIA (NVENC)",
        "h264_qsv" => "Intel (Quick Sync)",
        "h264_amf" => "AMD (AMF)",
        "h264_mf" => "Windows (Media Foundation)",
        "libx264" => "software (x264)",
        null => "",
        _ => encoder,
    };
}
