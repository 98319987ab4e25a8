using System.Globalization;
using System.Text.RegularExpressions;

namespace JaltaBex.Audio;

/// <summary>
/// O que o FFmpeg conta no stderr enquanto roda: o formato do áudio e do vídeo, o nome da estação e
/// os títulos (ICY) com a hora em que mudaram, e as últimas linhas, que explicam por que ele parou.
/// </summary>
public sealed partial class FfmpegLog
{
    private const int KeptLines = 30;

    private readonly TimeProvider _time;
    private readonly Lock _lock = new();
    private readonly Queue<string> _last = new();
    private readonly List<(DateTime Utc, string Title)> _titles = [];
    private readonly List<string> _all = [];

    public FfmpegLog(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    /// <summary>Formato do áudio recebido, ex. "mp3 · 44,1 kHz · estéreo · 128 kb/s".</summary>
    public string? Format { get; private set; }

    /// <summary>Formato do vídeo recebido, ex. "h264 · 1280x720 · 30 fps".</summary>
    public string? VideoFormat { get; private set; }

    /// <summary>Quando o vídeo apareceu na entrada (UTC).</summary>
    public DateTime? VideoStartUtc { get; private set; }

    /// <summary>Nome da estação (icy-name).</summary>
    public string? StationName { get; private set; }

    /// <summary>O servidor RTSP recusou o transporte TCP.</summary>
    public bool RtspTcpRejected { get; private set; }

    /// <summary>Resumo do que a fonte entrega: áudio e/ou vídeo.</summary>
    public string? MediaInfo => (Format, VideoFormat) switch
    {
        (null, null) => null,
        (string a, null) => a,
        (null, string v) => v,
        (string a, string v) => v + " + " + a,
    };

    /// <summary>As últimas linhas do log, uma por linha.</summary>
    public string LastLines
    {
        get { lock (_lock) return string.Join(Environment.NewLine, _last); }
    }

    /// <summary>Guarda uma linha do stderr e lê dela o que interessa.</summary>
    public void Add(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        DateTime nowUtc = _time.GetUtcNow().UtcDateTime;
        lock (_lock)
        {
            _last.Enqueue(line);
            while (_last.Count > KeptLines) _last.Dequeue();
            _all.Add(line);
            if (_all.Count > 500) _all.RemoveRange(0, 250);

            if (AudioStream().Match(line) is { Success: true } a && Format is null)
                Format = DescribeAudio(a.Groups[1].Value);
            else if (VideoStream().Match(line) is { Success: true } v && VideoFormat is null)
            {
                VideoFormat = DescribeVideo(v.Groups[1].Value);
                VideoStartUtc ??= nowUtc;
            }
            else if (Metadata().Match(line) is { Success: true } m)
            {
                string key = m.Groups[1].Value.ToLowerInvariant();
                string value = m.Groups[2].Value.Trim();
                if (key == "icy-name" && value.Length > 0) StationName = value;
                else if (key == "streamtitle" && (_titles.Count == 0 || _titles[^1].Title != value))
                    _titles.Add((nowUtc, value));
            }
            if (line.Contains("461 Unsupported Transport", StringComparison.OrdinalIgnoreCase)
                || line.Contains("Nonmatching transport", StringComparison.OrdinalIgnoreCase))
                RtspTcpRejected = true;
        }
    }

    /// <summary>O título que tocava em <paramref name="utc"/>, ou nulo.</summary>
    public string? TitleAt(DateTime utc)
    {
        lock (_lock)
        {
            string? title = null;
            foreach (var (at, text) in _titles)
            {
                if (at > utc) break;
                title = text;
            }
            return string.IsNullOrEmpty(title) ? null : title;
        }
    }

    /// <summary>Uma frase para o usuário sobre por que o FFmpeg parou, tirada das últimas linhas.</summary>
    public string Explain()
    {
        string text;
        lock (_lock) text = string.Join("\n", _all.TakeLast(60));
        bool Has(string s) => text.Contains(s, StringComparison.OrdinalIgnoreCase);
        if (Has("401 Unauthorized") || Has("403 Forbidden")) return "O servidor recusou o acesso: confira o usuário e a senha da fonte.";
        if (Has("404 Not Found")) return "Endereço não encontrado no servidor (404): confira a URL da fonte.";
        if (Has("Connection refused")) return "O servidor recusou a conexão.";
        if (Has("Failed to resolve") || Has("Name or service not known") || Has("getaddrinfo")) return "Não foi possível encontrar o servidor: confira a URL e a internet.";
        if (Has("timed out") || Has("Connection timed out")) return "O servidor não respondeu a tempo.";
        if (Has("matches no streams") || Has("does not contain any stream")) return "A fonte não entregou nenhum áudio.";
        if (Has("Could not find video device") || Has("Could not find audio") || Has("Could not run graph")) return "A placa de captura não foi encontrada ou está em uso por outro programa.";
        if (Has("Unknown encoder") || Has("Error while opening encoder")) return "O encoder de vídeo não abriu neste computador.";
        string? last;
        lock (_lock) last = _last.LastOrDefault(l => l.Contains("error", StringComparison.OrdinalIgnoreCase)) ?? _last.LastOrDefault();
        return last is null ? "A conexão com a fonte terminou sem resposta." : "O FFmpeg parou: " + last.Trim();
    }

    private static string DescribeAudio(string spec)
    {
        string[] parts = spec.Split(',', StringSplitOptions.TrimEntries);
        var result = new List<string> { CodecName(parts[0]) };
        foreach (string p in parts.Skip(1))
        {
            if (p.EndsWith(" Hz") && int.TryParse(p[..^3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int hz))
                result.Add((hz / 1000d).ToString("0.#", CultureInfo.GetCultureInfo("pt-BR")) + " kHz");
            else if (p is "mono") result.Add("mono");
            else if (p is "stereo") result.Add("estéreo");
            else if (p.EndsWith(" kb/s")) result.Add(p);
        }
        return string.Join(" · ", result);
    }

    private static string DescribeVideo(string spec)
    {
        string[] parts = spec.Split(',', StringSplitOptions.TrimEntries);
        var result = new List<string> { CodecName(parts[0]) };
        foreach (string p in parts.Skip(1))
        {
            if (Resolution().Match(p) is { Success: true } r) result.Add(r.Value);
            else if (p.EndsWith(" fps")) result.Add(p);
        }
        return string.Join(" · ", result);
    }

    private static string CodecName(string codec) => codec.Split(' ')[0];

    [GeneratedRegex(@"Stream #0:\d+.*?: Audio: (.+)$")]
    private static partial Regex AudioStream();

    [GeneratedRegex(@"Stream #0:\d+.*?: Video: (.+)$")]
    private static partial Regex VideoStream();

    /// <summary>
    /// A linha do cabeçalho ("    StreamTitle     : ...") ou a troca durante a stream, que o FFmpeg conta em
    /// verbose ("[http @ 0x...] Metadata update for StreamTitle: ...").
    /// </summary>
    [GeneratedRegex(@"^\s*(?:\[[^\]]+\]\s*Metadata update for\s+)?(icy-name|StreamTitle)\s*:\s?(.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex Metadata();

    [GeneratedRegex(@"\b\d{2,5}x\d{2,5}\b")]
    private static partial Regex Resolution();
}
