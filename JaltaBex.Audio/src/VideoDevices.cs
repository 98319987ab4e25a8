using System.Diagnostics;
using System.Text.RegularExpressions;

namespace JaltaBex.Audio;

/// <summary>
/// As placas de captura (DirectShow) pelo FFmpeg, e o encoder H.264 que funciona nesta máquina.
/// </summary>
public static partial class VideoDevices
{
    /// <summary>Em ordem de preferência: placas de vídeo primeiro, o x264 por último.</summary>
    private static readonly string[] Encoders = ["h264_nvenc", "h264_qsv", "h264_amf", "h264_mf", "libx264"];

    private static readonly SemaphoreSlim DetectLock = new(1, 1);
    private static string? _encoder;
    private static bool _detected;

    /// <summary>Lista os dispositivos de vídeo e de áudio do DirectShow; sem FFmpeg, nenhum.</summary>
    public static async Task<DshowDevices> ListAsync(CancellationToken ct = default)
    {
        var (_, output) = await RunAsync(["-hide_banner", "-list_devices", "true", "-f", "dshow", "-i", "dummy"], ct).ConfigureAwait(false);
        if (output is null) return DshowDevices.Empty;
        var video = new List<string>();
        var audio = new List<string>();
        foreach (Match m in Device().Matches(output))
        {
            string name = m.Groups[1].Value;
            if (m.Groups[2].Value == "video") { if (!video.Contains(name)) video.Add(name); }
            else if (!audio.Contains(name)) audio.Add(name);
        }
        return new DshowDevices(video, audio);
    }

    /// <summary>
    /// O primeiro encoder H.264 que codifica um segundo de teste, guardado para as próximas
    /// chamadas; nulo se nenhum funciona.
    /// </summary>
    public static async Task<string?> DetectEncoderAsync(CancellationToken ct = default)
    {
        await DetectLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_detected) return _encoder;
            foreach (string encoder in Encoders)
            {
                var (exit, _) = await RunAsync(["-hide_banner", "-nostdin", "-f", "lavfi", "-i", "color=black:s=256x144:d=1",
                    "-c:v", encoder, "-pix_fmt", "yuv420p", "-f", "null", "-"], ct).ConfigureAwait(false);
                if (exit == 0)
                {
                    _encoder = encoder;
                    break;
                }
            }
            _detected = true;
            return _encoder;
        }
        finally { DetectLock.Release(); }
    }

    /// <summary>
    /// O áudio que mais parece ser da placa: o que divide mais palavras com o nome do vídeo; nulo
    /// se nenhum divide.
    /// </summary>
    public static string? GuessCaptureAudio(string videoName, IEnumerable<string> audioNames)
    {
        var words = Words(videoName);
        return audioNames
            .Select(a => (Name: a, Score: Words(a).Count(words.Contains)))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .Select(x => x.Name)
            .FirstOrDefault();
    }

    private static HashSet<string> Words(string name) =>
        Word().Matches(name).Select(m => m.Value.ToLowerInvariant()).Where(w => w.Length > 1).ToHashSet();

    /// <summary>Roda o FFmpeg e devolve o código de saída e o stderr; sem FFmpeg, (-1, nulo).</summary>
    private static async Task<(int Exit, string? Output)> RunAsync(IReadOnlyList<string> arguments, CancellationToken ct)
    {
        string? exe = FfmpegLocator.Find();
        if (exe is null) return (-1, null);
        var info = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (string a in arguments) info.ArgumentList.Add(a);
        using Process process = Process.Start(info)!;
        Task<string> stderr = process.StandardError.ReadToEndAsync(ct);
        Task<string> stdout = process.StandardOutput.ReadToEndAsync(ct);
        using (CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            limit.CancelAfter(TimeSpan.FromSeconds(20));
            try { await process.WaitForExitAsync(limit.Token).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                return (-1, null);
            }
        }
        await stdout.ConfigureAwait(false);
        return (process.ExitCode, await stderr.ConfigureAwait(false));
    }

    [GeneratedRegex("\"([^\"]+)\"\\s+\\((video|audio)\\)")]
    private static partial Regex Device();

    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex Word();
}
