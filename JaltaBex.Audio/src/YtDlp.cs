using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using JaltaBex.Core;
using Microsoft.Extensions.Logging;

namespace JaltaBex.Audio;

/// <summary>
/// Resolve uma live do YouTube em endereços que o FFmpeg abre, pelo <c>yt-dlp.exe</c> que vem com o
/// programa (pasta <c>yt-dlp</c>), usando o Deno para os desafios de assinatura.
/// </summary>
public sealed partial class YtDlp
{
    /// <summary>Sem data de expiração na URL, ela vale por este tempo.</summary>
    private static readonly TimeSpan DefaultLifetime = TimeSpan.FromHours(6);

    private static readonly Lazy<YtDlp> Default = new(() => new YtDlp(
        Path.Combine(AppContext.BaseDirectory, "yt-dlp", "yt-dlp.exe"), DenoRuntime.Shared));

    private readonly string _exe;
    private readonly DenoRuntime _deno;

    public YtDlp(string exe, DenoRuntime deno)
    {
        _exe = exe;
        _deno = deno;
    }

    /// <summary>Uma instância por processo.</summary>
    public static YtDlp Shared => Default.Value;

    public ILogger? Log { get; set; }

    /// <summary>
    /// Os endereços da live na qualidade pedida. Com vídeo, dois: o vídeo e o áudio; sem, só o
    /// áudio. Falhas viram <see cref="YouTubeException"/> com o motivo.
    /// </summary>
    public async Task<YouTubeStream> ResolveAsync(string url, YouTubeQuality quality, bool withVideo, CancellationToken ct)
    {
        if (!File.Exists(_exe))
            throw new YouTubeException(YouTubeProblem.Missing, "O yt-dlp não foi encontrado; reinstale o Auditor de Mídia.");

        // Sem o Deno, o yt-dlp ainda tenta; o download dele corre em paralelo para a próxima vez.
        string? deno = _deno.Executable;
        if (deno is null) _deno.EnsureInBackground();

        var info = new ProcessStartInfo(_exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add("--no-warnings");
        info.ArgumentList.Add("--no-playlist");
        if (deno is not null)
        {
            info.ArgumentList.Add("--js-runtimes");
            info.ArgumentList.Add("deno:" + deno);
        }
        info.ArgumentList.Add("-f");
        info.ArgumentList.Add(Format(quality, withVideo));
        info.ArgumentList.Add("-g");
        info.ArgumentList.Add(url.Trim());

        using Process process = Process.Start(info) ?? throw new YouTubeException(YouTubeProblem.Failed, "Não foi possível iniciar o yt-dlp.");
        Task<string> stdout = process.StandardOutput.ReadToEndAsync(ct);
        Task<string> stderr = process.StandardError.ReadToEndAsync(ct);
        using (CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            limit.CancelAfter(TimeSpan.FromMinutes(2));
            try { await process.WaitForExitAsync(limit.Token).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                ct.ThrowIfCancellationRequested();
                throw new YouTubeException(YouTubeProblem.Failed, "O YouTube não respondeu a tempo.");
            }
        }
        string output = await stdout.ConfigureAwait(false);
        string errors = await stderr.ConfigureAwait(false);
        string[] urls = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => l.StartsWith("http", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (process.ExitCode != 0 || urls.Length == 0)
        {
            Log?.LogWarning("yt-dlp falhou para {Url}: {Errors}", url, errors.Trim());
            throw Explain(errors);
        }

        DateTime expires = urls.Select(Expiry).Where(e => e is not null).Select(e => e!.Value).DefaultIfEmpty(DateTime.UtcNow + DefaultLifetime).Min();
        return new YouTubeStream(urls[0], urls.Length > 1 ? urls[1] : null, expires);
    }

    /// <summary>O seletor de formato do yt-dlp: com vídeo até a altura pedida e o melhor áudio; sem vídeo, só áudio.</summary>
    private static string Format(YouTubeQuality quality, bool withVideo)
    {
        if (!withVideo) return "bestaudio/best";
        return quality == YouTubeQuality.Best
            ? "bestvideo+bestaudio/best"
            : $"bestvideo[height<={(int)quality}]+bestaudio/best[height<={(int)quality}]/best";
    }

    /// <summary>A expiração escrita na URL do googlevideo (<c>expire=</c> ou <c>/expire/</c>).</summary>
    private static DateTime? Expiry(string url)
    {
        Match m = ExpireParameter().Match(url);
        return m.Success && long.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long seconds)
            ? DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime
            : null;
    }

    private static YouTubeException Explain(string errors)
    {
        bool Has(string s) => errors.Contains(s, StringComparison.OrdinalIgnoreCase);
        if (Has("not a bot") || Has("HTTP Error 429") || Has("Sign in to confirm"))
            return new YouTubeException(YouTubeProblem.Blocked, "O YouTube bloqueou temporariamente este computador.");
        if (Has("is not currently live") || Has("will begin") || Has("has ended") || Has("Premieres in"))
            return new YouTubeException(YouTubeProblem.Offline, "A live não está no ar.");
        if (Has("Private video") || Has("Video unavailable") || Has("does not exist") || Has("removed"))
            return new YouTubeException(YouTubeProblem.Unavailable, "O vídeo não está disponível (privado, removido ou link errado).");
        return new YouTubeException(YouTubeProblem.Failed, "Não foi possível abrir a live do YouTube.");
    }

    [GeneratedRegex(@"[/?&]expire[/=](\d+)")]
    private static partial Regex ExpireParameter();
}
