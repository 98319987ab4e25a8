using System.Globalization;
using JaltaBex.Core;

namespace JaltaBex.Audio;

/// <summary>
/// Monta as linhas de comando do FFmpeg: a captura de uma stream (PCM <c>f32le</c> em <c>stdout</c> e, se
/// pedidos, segmentos de vídeo, miniaturas, vídeo ao vivo e pedaços de áudio), a sondagem de uma stream e a
/// captura de dispositivos.
/// <para>
/// Um segundo <c>URL</c> com <paramref name="audioUrl"/> traz uma faixa separada de áudio: o FFmpeg junta as duas
/// entradas - <c>0:v:0</c> vai para as saídas de vídeo e <c>1:a:0</c> para as de áudio.
/// </para>
/// </summary>
public static class FfmpegCommand
{
    /// <summary>O número de canais do PCM entregue em <c>stdout</c>.</summary>
    public const int Channels = 2;

    /// <param name="limit">Limite de duração da captura: sem ele, uma stream ao vivo roda para sempre.</param>
    /// <param name="reconnect">Reconexão (só para HTTP).</param>
    /// <param name="rtsp">O transporte do RTSP: TCP ou UDP.</param>
    /// <param name="audio">Falso: a saída de PCM (<c>f32le</c> em <c>stdout</c>) não aparece.</param>
    /// <param name="audioUrl">A faixa de áudio, se ela está em outra rota: o áudio das saídas vem dela.</param>
    /// <param name="wallclock">Com vídeo, cada entrada usa o horário de chegada dos pacotes como tempo.</param>
    /// <param name="videoMap">O <c>-map</c> da faixa de vídeo; sem ele, <c>0:v:0</c>.</param>
    /// <param name="audioMap">O <c>-map</c> da faixa de áudio quando não há <paramref name="audioUrl"/>; sem ele, <c>0:a:0</c>.</param>
    public static IReadOnlyList<string> BuildArguments(string url, string username, string password, int sampleRate,
        TimeSpan? limit = null, bool reconnect = true, RtspTransport rtsp = RtspTransport.Tcp,
        string? livePipe = null, StreamVideoRecording? video = null, bool audio = true,
        string? audioUrl = null, bool wallclock = true, AudioPieceRecording? audioPieces = null,
        string? videoMap = null, string? audioMap = null)
    {
        // At least one output must exist: PCM on stdout, segments or the live feed.
        if (!audio && video is null && livePipe is null)
        {
            throw new ArgumentException("Sem áudio, é preciso pelo menos uma saída de vídeo.");
        }

        var video0 = videoMap ?? "0:v:0";
        var args = new List<string> { "-hide_banner", "-nostdin", "-nostats", "-loglevel", "verbose" };

        // Sobrescrever os arquivos de saída que já existem.
        if (livePipe is not null || video is not null)
        {
            // -y is added only when files or the pipe are written, so ffmpeg never stops to ask
            // about overwriting.
            args.Add("-y");
        }

        // Input order fixes the indexes: url is input 0 and audioUrl is input 1, which the "0:v:0"
        // and "1:a:0" maps rely on.
        AddInput(url);

        // A faixa de áudio em outra rota vira a entrada 1.
        if (audioUrl is not null)
        {
            AddInput(audioUrl);
        }

        // audioMap is ignored when audioUrl is given.
        var audio0 = audioUrl is not null ? "1:a:0" : audioMap ?? "0:a:0";

        // Com vídeo, os tempos das entradas seguem sem mudança para as saídas.
        if (video is not null)
        {
            args.Add("-copyts");
        }

        if (limit is { } d)
        {
            // Placed after the inputs, -t is read as an option of the next output. Three decimals
            // at most: 90.5 s gives "90.5".
            args.AddRange(["-t", d.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture)]);
        }

        // PCM da faixa de áudio (f32le) em stdout.
        if (audio)
        {
            args.AddRange(["-map", audio0, "-vn", "-sn", "-dn", "-ac", Channels.ToString(), "-ar", sampleRate.ToString(), "-f", "f32le", "pipe:1"]);
        }

        // Vídeo: segmentos de 60 s na pasta de preparo, cortados no minuto do relógio, com o áudio em AAC, e
        // miniaturas na mesma pasta.
        if (video is not null)
        {
            // The "?" lets a stream without audio still record video instead of failing the map.
            args.AddRange(["-map", video0, "-map", audio0 + "?"]);
            args.AddRange(video.VideoCodec ?? ["-c:v", "copy"]);
            args.AddRange(["-c:a", "aac", "-b:a", "128k"]);

            if (audioUrl is not null)
            {
                // A delta of 0 makes the muxer wait for both inputs before interleaving, instead
                // of flushing one early.
                args.AddRange(["-max_interleave_delta", "0"]);
            }

            args.AddRange(SegmentOutput(video.StagingFolder, video.SegmentList));
            args.AddRange(ThumbnailOutput(video.StagingFolder, video0));
        }

        // Saída ao vivo do vídeo.
        if (livePipe is not null)
        {
            args.AddRange(LiveVideoFeed.OutputArguments(livePipe, video0));
        }

        if (audioPieces is not null)
        {
            // reset_timestamps 0 keeps the timestamps continuous across pieces. With the default
            // 20 s, the pieces are audio-000000.ts, audio-000001.ts and so on.
            args.AddRange(["-map", audio0, "-vn", "-sn", "-dn", "-c:a", "copy", "-f", "segment", "-segment_time", audioPieces.PieceSeconds.ToString(CultureInfo.InvariantCulture), "-reset_timestamps", "0", "-segment_format", "mpegts", "-segment_list", audioPieces.PieceList, "-segment_list_type", "csv", Path.Combine(audioPieces.Folder, "audio-%06d.ts")]);
        }

        return args;

        void AddInput(string address)
        {
            var uri = new Uri(address.Trim());
            var http = uri.Scheme is "http" or "https";

            // Com vídeo, cada entrada usa o horário de chegada dos pacotes como tempo.
            if (video is not null && wallclock)
            {
                args.AddRange(["-use_wallclock_as_timestamps", "1"]);
            }

            // The value is in microseconds, so 15000000 is 15 s. RTSP takes -timeout; the other
            // protocols take -rw_timeout.
            args.AddRange([uri.Scheme == "rtsp" ? "-timeout" : "-rw_timeout", "15000000"]);

            if (http)
            {
                args.AddRange(["-user_agent", "JaltaBex/1.0", "-icy", "1"]);

                if (reconnect)
                {
                    args.AddRange(["-reconnect", "1", "-reconnect_streamed", "1", "-reconnect_on_network_error", "1",
                        "-reconnect_delay_max", "5"]);
                }

                if (!string.IsNullOrEmpty(username))
                {
                    var basic = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(username + ":" + password));
                    // The header line ends in CRLF, as ffmpeg's -headers format expects.
                    args.AddRange(["-headers", "Authorization: Basic " + basic + "\r\n"]);
                }
            }
            else if (uri.Scheme == "rtsp")
            {
                args.AddRange(["-rtsp_transport", rtsp == RtspTransport.Udp ? "udp" : "tcp"]);
            }

            // Before -i, -t is read as an input option, so the limit also bounds every output.
            if (limit is { } inputLimit)
            {
                args.AddRange(["-t", inputLimit.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture)]);
            }

            // HTTP sends the credentials in the header, so they stay out of the URI; other schemes
            // carry them inside the URI.
            args.AddRange(["-i", http ? uri.AbsoluteUri : WithCredentials(uri, username, password)]);
        }
    }

    /// <summary>
    /// Segmentos de 60 s, cortados no minuto do relógio e nomeados pela data-hora de início, com a lista em CSV.
    /// </summary>
    private static string[] SegmentOutput(string stagingFolder, string segmentList) =>
        ["-f", "segment", "-segment_time", "60", "-segment_atclocktime", "1", "-reset_timestamps", "1", "-strftime", "1", "-segment_list", segmentList, "-segment_list_type", "csv", Path.Combine(stagingFolder, "%Y%m%d-%H%M%S.ts")];

    /// <summary>Uma miniatura a cada 10 s, com 320 px de largura, nomeada pela data-hora.</summary>
    private static string[] ThumbnailOutput(string stagingFolder, string videoStream = "0:v:0") =>
        ["-map", videoStream, "-an", "-vf", "fps=1/10,scale=320:-2", "-q:v", "6", "-strftime", "1", Path.Combine(stagingFolder, "%Y%m%d-%H%M%S.jpg")];

    /// <summary>
    /// Os argumentos de uma sondagem: só as entradas, sem saídas e sem reconexão, com o log em <c>info</c>.
    /// </summary>
    public static IReadOnlyList<string> BuildProbeArguments(string url, string username, string password,
        RtspTransport rtsp = RtspTransport.Tcp, string? audioUrl = null)
    {
        // The sample rate is irrelevant here, because every output is removed below.
        var args = BuildArguments(url, username, password, 22050, reconnect: false, rtsp: rtsp, audioUrl: audioUrl).ToList();
        var i = args.LastIndexOf("-i");
        // Everything after the last input's address is dropped, which removes -t and all outputs.
        args.RemoveRange(i + 2, args.Count - i - 2);
        // The first "verbose" is always the -loglevel value set at the start.
        args[args.IndexOf("verbose")] = "info";
        return args;
    }

    /// <summary>
    /// Grava a câmera e o áudio dos dispositivos de uma vez: o vídeo e o AAC saem na mesma pasta, em segmentos
    /// cortados no minuto do relógio, e o mesmo FFmpeg entrega o áudio como f32le estéreo na saída padrão.
    /// </summary>
    public static IReadOnlyList<string> BuildCaptureArguments(string videoDevice, string audioDevice, int sampleRate,
        string encoder, VideoMode mode, string stagingFolder, string segmentList, string? livePipe = null)
    {
        // One dshow input opens camera and microphone together, so both are 0:v:0 and 0:a:0.
        var args = new List<string> { "-hide_banner", "-nostdin", "-nostats", "-loglevel", "info", "-y",
            "-use_wallclock_as_timestamps", "1",
            "-f", "dshow", "-rtbufsize", "256M", "-i", "video=" + videoDevice + ":audio=" + audioDevice,
            "-copyts",
            "-map", "0:v:0", "-map", "0:a:0"
        };
        args.AddRange(VideoFormat.EncoderArguments(encoder, mode));
        args.AddRange(["-c:a", "aac", "-b:a", "128k"]);
        args.AddRange(SegmentOutput(stagingFolder, segmentList));
        args.AddRange(["-map", "0:a:0", "-vn", "-sn", "-dn", "-ac", Channels.ToString(), "-ar", sampleRate.ToString(), "-f", "f32le", "pipe:1"]);
        args.AddRange(ThumbnailOutput(stagingFolder));

        // A mesma captura, também como vídeo ao vivo.
        if (livePipe is not null)
        {
            args.AddRange(LiveVideoFeed.OutputArguments(livePipe));
        }

        return args;
    }

    /// <summary>
    /// A URI com o usuário e a senha embutidos nela.
    /// </summary>
    private static string WithCredentials(Uri uri, string username, string password)
    {
        if (string.IsNullOrEmpty(username))
        {
            return uri.AbsoluteUri;
        }

        // The user name and password are escaped, so characters such as ':' or '@' do not break
        // the URI.
        return new UriBuilder(uri) { UserName = Uri.EscapeDataString(username), Password = Uri.EscapeDataString(password ?? "") }.Uri.AbsoluteUri;
    }
}
