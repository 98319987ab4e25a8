using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using JaltaBex.Audio;
using JaltaBex.Core;

namespace JaltaBex.App;

/// <summary>O resultado do teste de uma fonte de streaming, como a tela o mostra e o guarda na fonte.</summary>
/// <param name="Ok">A fonte respondeu e entregou áudio e/ou vídeo.</param>
/// <param name="Message">O que aconteceu, para a tela.</param>
/// <param name="MediaKind">O que a fonte entrega; Unknown quando não deu para saber.</param>
/// <param name="MediaInfo">Os formatos lidos ("aac 44100 Hz estéreo · h264 1280x720"), ou null.</param>
public sealed record StreamTestResult(bool Ok, string Message, StreamMediaKind MediaKind, string? MediaInfo);

/// <summary>
/// Testa uma fonte de streaming: o ffmpeg se conecta, ouve alguns segundos e diz o que a fonte entrega.
/// Link do YouTube é resolvido antes pelo yt-dlp, como na gravação.
/// </summary>
public static partial class StreamTester
{
    [GeneratedRegex(@"Stream #\d+:\d+.*?: Audio: ([^,\s]+)(?:[^,]*)?,\s*(\d+) Hz,\s*([^,]+)")]
    private static partial Regex AudioLine();

    [GeneratedRegex(@"Stream #\d+:\d+.*?: Video: ([^,\s]+).*?,\s*(\d{2,5})x(\d{2,5})")]
    private static partial Regex VideoLine();

    public static async Task<StreamTestResult> TestAsync(string url, string? username, string? password, TimeSpan listen,
        YouTubeQuality youTubeQuality = default, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri))
        {
            return new StreamTestResult(false, "Endereço inválido.", StreamMediaKind.Unknown, null);
        }
        var ffmpeg = FfmpegLocator.Find();
        if (ffmpeg is null)
        {
            return new StreamTestResult(false, FfmpegLocator.NotFoundMessage, StreamMediaKind.Unknown, null);
        }

        var inputs = new List<string>();
        if (YouTubeLink.IsYouTube(uri.AbsoluteUri))
        {
            try
            {
                var stream = await YtDlp.Shared.ResolveAsync(uri.AbsoluteUri, youTubeQuality, true, ct);
                inputs.Add(stream.Url);
                if (stream.AudioUrl is { } audio && audio != stream.Url) inputs.Add(audio);
            }
            catch (YouTubeException ex)
            {
                return new StreamTestResult(false, ex.Message, StreamMediaKind.Unknown, null);
            }
        }
        else
        {
            // Usuário e senha vão no próprio endereço, como o ffmpeg os aceita (RTSP, HTTP, RTMP).
            var builder = new UriBuilder(uri);
            if (!string.IsNullOrEmpty(username))
            {
                builder.UserName = Uri.EscapeDataString(username);
                builder.Password = password is null ? "" : Uri.EscapeDataString(password);
            }
            inputs.Add(builder.Uri.AbsoluteUri);
        }

        var info = new ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
        };
        foreach (var arg in new[] { "-hide_banner", "-nostdin", "-rw_timeout", "10000000" }) info.ArgumentList.Add(arg);
        foreach (var input in inputs)
        {
            info.ArgumentList.Add("-i");
            info.ArgumentList.Add(input);
        }
        foreach (var arg in new[] { "-t", listen.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture), "-f", "null", "-" })
            info.ArgumentList.Add(arg);

        string log;
        int exit;
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            timeout.CancelAfter(listen + TimeSpan.FromSeconds(25));
            using var process = Process.Start(info) ?? throw new InvalidOperationException("Não foi possível iniciar o FFmpeg.");
            var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                if (ct.IsCancellationRequested) throw;
                return new StreamTestResult(false, "A fonte não respondeu a tempo.", StreamMediaKind.Unknown, null);
            }
            log = await error;
            exit = process.ExitCode;
        }

        var audioMatch = AudioLine().Match(log);
        var videoMatch = VideoLine().Match(log);
        var kind = (audioMatch.Success, videoMatch.Success) switch
        {
            (true, true) => StreamMediaKind.AudioVideo,
            (true, false) => StreamMediaKind.Audio,
            (false, true) => StreamMediaKind.Video,
            _ => StreamMediaKind.Unknown,
        };
        var parts = new List<string>();
        if (audioMatch.Success) parts.Add($"{audioMatch.Groups[1].Value} {audioMatch.Groups[2].Value} Hz {audioMatch.Groups[3].Value.Trim()}");
        if (videoMatch.Success) parts.Add($"{videoMatch.Groups[1].Value} {videoMatch.Groups[2].Value}x{videoMatch.Groups[3].Value}");
        var mediaInfo = parts.Count > 0 ? string.Join(" · ", parts) : null;

        if (exit == 0 && kind != StreamMediaKind.Unknown)
        {
            return new StreamTestResult(true, $"Conectou e recebeu {(int)listen.TotalSeconds} s: {mediaInfo}.", kind, mediaInfo);
        }
        return new StreamTestResult(false, Problem(log), kind, mediaInfo);
    }

    /// <summary>A causa da falha em palavras da tela, a partir do que o ffmpeg escreveu.</summary>
    private static string Problem(string log)
    {
        if (log.Contains("401") || log.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase))
            return "A fonte recusou o usuário ou a senha.";
        if (log.Contains("404") || log.Contains("Not Found", StringComparison.OrdinalIgnoreCase))
            return "Endereço não encontrado na fonte (404).";
        if (log.Contains("Connection refused", StringComparison.OrdinalIgnoreCase) || log.Contains("timed out", StringComparison.OrdinalIgnoreCase))
            return "Não foi possível conectar à fonte.";
        var last = log.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        return "A fonte não entregou áudio nem vídeo" + (last is null ? "." : ": " + last);
    }
}
