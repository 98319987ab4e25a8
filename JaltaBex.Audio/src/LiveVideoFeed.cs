using System.IO.Pipes;

namespace JaltaBex.Audio;

/// <summary>
/// Imagem ao vivo de uma entrada com vídeo: o FFmpeg escreve quadros pequenos (256×144, BGR24) num
/// pipe nomeado e este leitor guarda o último, para a tela Ao vivo e para os avisos de imagem (sem
/// imagem, tela preta, congelada). Com <see cref="DisplayDelay"/>, o quadro mostrado é o que chegou
/// esse tempo antes, para acompanhar o áudio atrasado pelo buffer.
/// </summary>
public sealed class LiveVideoFeed : IDisposable
{
    public const int Width = 256;
    public const int Height = 144;
    public const int FrameBytes = Width * Height * 3;

    /// <summary>Sem nenhum quadro por este tempo desde o início: sem imagem.</summary>
    private static readonly TimeSpan NoImageAfter = TimeSpan.FromSeconds(20);
    /// <summary>Quadros que pararam de chegar por este tempo: a imagem travou.</summary>
    private static readonly TimeSpan StalledAfter = TimeSpan.FromSeconds(10);
    /// <summary>Tela preta por este tempo seguido.</summary>
    private static readonly TimeSpan BlackAfter = TimeSpan.FromSeconds(10);
    /// <summary>Imagem igual por este tempo seguido.</summary>
    private static readonly TimeSpan FrozenAfter = TimeSpan.FromSeconds(30);
    /// <summary>Brilho médio (0..255) abaixo disto é tela preta.</summary>
    private const double BlackLevel = 16;
    /// <summary>Diferença média por byte abaixo disto é a mesma imagem.</summary>
    private const double SameLevel = 1.0;

    private readonly TimeProvider _time;
    private readonly string _name = "jaltabex-live-" + Guid.NewGuid().ToString("N");
    private readonly Lock _lock = new();
    private readonly Queue<(DateTime Utc, byte[] Frame)> _delayed = new();
    private readonly DateTime _startedUtc;
    private byte[]? _latest;
    private byte[]? _previous;
    private long _frameNumber;
    private long _shownNumber;
    private DateTime? _lastFrameUtc;
    private DateTime? _blackSinceUtc;
    private DateTime? _frozenSinceUtc;
    private NamedPipeServerStream? _pipe;

    public LiveVideoFeed(TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
        _startedUtc = _time.GetUtcNow().UtcDateTime;
    }

    /// <summary>Atraso da imagem mostrada em relação à chegada dos quadros.</summary>
    public TimeSpan DisplayDelay { get; init; }

    /// <summary>O caminho do pipe que o FFmpeg abre como saída.</summary>
    public string PipePath => @"\\.\pipe\" + _name;

    /// <summary>Quantos quadros chegaram desde o início.</summary>
    public long FrameNumber => Interlocked.Read(ref _frameNumber);

    /// <summary>A saída do FFmpeg para este feed: quadros 256×144 BGR24, 10 por segundo, sem áudio.</summary>
    public static string[] OutputArguments(string pipePath, string videoStream = "0:v:0") =>
        ["-map", videoStream, "-an", "-sn", "-dn", "-vf", $"fps=10,scale={Width}:{Height}", "-pix_fmt", "bgr24", "-f", "rawvideo", pipePath];

    /// <summary>Aceita o FFmpeg no pipe e lê os quadros até o cancelamento; cada nova conexão continua a contagem.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        byte[] frame = new byte[FrameBytes];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                using NamedPipeServerStream pipe = new(_name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                _pipe = pipe;
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                while (true)
                {
                    int filled = 0;
                    while (filled < FrameBytes)
                    {
                        int read = await pipe.ReadAsync(frame.AsMemory(filled), ct).ConfigureAwait(false);
                        if (read == 0) break;
                        filled += read;
                    }
                    if (filled < FrameBytes) break;
                    Add(frame);
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException)
        {
        }
        finally
        {
            _pipe = null;
        }
    }

    /// <summary>Guarda um quadro que chegou agora e atualiza o estado da imagem.</summary>
    private void Add(byte[] frame)
    {
        DateTime nowUtc = _time.GetUtcNow().UtcDateTime;
        byte[] copy = (byte[])frame.Clone();
        lock (_lock)
        {
            _lastFrameUtc = nowUtc;
            if (Brightness(copy) < BlackLevel) _blackSinceUtc ??= nowUtc;
            else _blackSinceUtc = null;
            if (_previous is not null && Difference(_previous, copy) < SameLevel) _frozenSinceUtc ??= nowUtc;
            else _frozenSinceUtc = null;
            _previous = copy;
            _delayed.Enqueue((nowUtc, copy));
            // Sem a tela aberta ninguém lê a fila: os quadros já devidos saem aqui também.
            TakeDue(nowUtc - DisplayDelay);
            Interlocked.Increment(ref _frameNumber);
        }
    }

    /// <summary>
    /// Copia o quadro a mostrar agora para <paramref name="destination"/> (ao menos <see cref="FrameBytes"/>)
    /// se ele é mais novo que <paramref name="lastShown"/>, que passa a ser o número dele.
    /// </summary>
    public bool TryCopyLatest(byte[] destination, ref long lastShown)
    {
        DateTime dueUtc = _time.GetUtcNow().UtcDateTime - DisplayDelay;
        lock (_lock)
        {
            TakeDue(dueUtc);
            if (_latest is null || _shownNumber <= lastShown) return false;
            Buffer.BlockCopy(_latest, 0, destination, 0, FrameBytes);
            lastShown = _shownNumber;
            return true;
        }
    }

    /// <summary>Quadros já devidos saem da fila; o último deles é o que aparece.</summary>
    private void TakeDue(DateTime dueUtc)
    {
        while (_delayed.Count > 0 && _delayed.Peek().Utc <= dueUtc)
        {
            _latest = _delayed.Dequeue().Frame;
            _shownNumber++;
        }
    }

    /// <summary>
    /// O problema da imagem agora e desde quando, considerando só os avisos ligados na entrada:
    /// sem imagem (nenhum quadro ou quadros parados), tela preta ou imagem congelada.
    /// </summary>
    public (VideoProblem Problem, DateTime? SinceUtc) Health(bool alertNoImage, bool alertBlack, bool alertFrozen)
    {
        DateTime nowUtc = _time.GetUtcNow().UtcDateTime;
        lock (_lock)
        {
            if (_lastFrameUtc is not DateTime last)
                return alertNoImage && nowUtc - _startedUtc >= NoImageAfter ? (VideoProblem.NoVideo, _startedUtc) : (VideoProblem.None, null);
            if (nowUtc - last >= StalledAfter)
                return alertNoImage ? (VideoProblem.Stalled, last) : (VideoProblem.None, null);
            if (alertBlack && _blackSinceUtc is DateTime black && nowUtc - black >= BlackAfter)
                return (VideoProblem.Black, black);
            if (alertFrozen && _frozenSinceUtc is DateTime frozen && nowUtc - frozen >= FrozenAfter)
                return (VideoProblem.Frozen, frozen);
            return (VideoProblem.None, null);
        }
    }

    private static double Brightness(byte[] frame)
    {
        long sum = 0;
        foreach (byte b in frame) sum += b;
        return (double)sum / frame.Length;
    }

    private static double Difference(byte[] a, byte[] b)
    {
        long sum = 0;
        for (int i = 0; i < a.Length; i++) sum += Math.Abs(a[i] - b[i]);
        return (double)sum / a.Length;
    }

    public void Dispose() => _pipe?.Dispose();
}
