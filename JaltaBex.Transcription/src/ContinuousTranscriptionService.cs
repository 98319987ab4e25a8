using System.Diagnostics;
using System.Text.RegularExpressions;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Core.LiveRead;
using JaltaBex.Data;
using JaltaBex.Matching;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace JaltaBex.Transcription;

/// <summary>
/// Processo de segundo plano que mantém a transcrição contínua de cada
/// emissora marcada nas Configurações.
///
/// <para>O minuto é transcrito <b>inteiro</b>, com uma sobra de áudio de cada lado
/// (<see cref="Overlap"/>); as frases vão para <see cref="TranscriptSegment"/> e o
/// segmento fica marcado como transcrito (ou como falho).</para>
/// </summary>
public sealed class ContinuousTranscriptionService : BackgroundService
{
    /// <summary>
    /// Até onde a fila olha para trás: minutos mais antigos que isso não entram
    /// na transcrição contínua.
    /// </summary>
    public static readonly TimeSpan CatchUpWindow = LiveReadRules.TranscriptionCatchUp;

    /// <summary>
    /// Sobra de áudio de cada lado do minuto, para o Whisper não cortar uma frase
    /// na costura.
    /// </summary>
    public static readonly TimeSpan Overlap = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Folga de <b>fim</b>: o minuto só entra na fila depois que a gravação já foi
    /// além dele por este tempo.
    /// </summary>
    public static readonly TimeSpan SettleDelay = TimeSpan.FromSeconds(80);

    /// <summary>Espera entre passadas quando não havia o que transcrever.</summary>
    private static readonly TimeSpan IdleDelay = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Texto que o Whisper inventa sobre trilha, vinheta ou silêncio. Uma linha
    /// dessas atrapalha mais que não aparecer.
    /// </summary>
    private static readonly Regex Hallucination = new(
        @"amara\.org|legendas pela comunidade|obrigad[oa] por assistir|inscreva-se|se inscreva|deixe seu like|ative o sininho",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Marcação entre colchetes ou parênteses e notas musicais, que o Whisper usa
    /// para trilha, vinheta e ruído. Uma frase que era só disso vira vazia depois
    /// de limpa.
    /// </summary>
    private static readonly Regex Tags = new(@"\[[^\]]*\]|\([^)]*\)|[♪♫]", RegexOptions.CultureInvariant);

    private readonly IDbContextFactory<AuditorDbContext> _dbFactory;
    private readonly SettingsService _settings;
    private readonly RecordingWindowLoader _loader;
    private readonly IPhraseTranscriber _transcriber;
    private readonly ILogger<ContinuousTranscriptionService> _logger;
    /// <summary>
    /// O relógio da transcrição contínua: <see cref="TimeProvider.System"/> na
    /// produção, substituível nos testes.
    /// </summary>
    private readonly TimeProvider _time;
    private double? _secondsPerMinute;
    private string? _lastError;
    private bool _stateLogged;

    public ContinuousTranscriptionService(
        IDbContextFactory<AuditorDbContext> dbFactory,
        SettingsService settings,
        RecordingWindowLoader loader,
        IPhraseTranscriber transcriber,
        ILogger<ContinuousTranscriptionService> log,
        TimeProvider? time = null)
    {
        _dbFactory = dbFactory;
        _settings = settings;
        _loader = loader;
        _transcriber = transcriber;
        _logger = log;
        _time = time ?? TimeProvider.System;
        Status = new ContinuousStatus(ContinuousState.Off, 0, null, null, 0, null);
    }

    /// <summary>Estado corrente, para a página de Transcrição.</summary>
    public ContinuousStatus Status { get; private set; }

    /// <summary>Disparado a cada mudança de <see cref="Status"/>.</summary>
    public event EventHandler? StatusChanged;

    /// <summary>
    /// Repete as passadas até o programa fechar; sem nada a fazer, espera
    /// <see cref="IdleDelay"/> antes da seguinte.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                bool busy;
                try { busy = await RunOnceAsync(stoppingToken); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogError(ex, "Falha no ciclo da transcrição contínua");
                    busy = false;
                }

                if (!busy) await Task.Delay(IdleDelay, _time, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Desligado com o programa.
        }
    }

    /// <summary>
    /// Uma passada. <c>true</c> se algo foi transcrito (convém passar a seguinte
    /// sem esperar, para vencer o atraso); <c>false</c> se não havia o que fazer.
    /// </summary>
    public async Task<bool> RunOnceAsync(CancellationToken ct)
    {
        var s = await _settings.GetAsync(ct);
        if (!s.ContinuousTranscription)
        {
            SetStatus(new ContinuousStatus(ContinuousState.Off, 0, null, null, 0, null));
            return false;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var inputIds = await db.AudioInputs
            .Where(i => i.ContinuousTranscription && i.IsActive)
            .Select(i => i.Id)
            .ToListAsync(ct);
        if (inputIds.Count == 0)
        {
            SetStatus(new ContinuousStatus(ContinuousState.NoInputs, 0, null, null, 0, null));
            return false;
        }

        if (!await _transcriber.IsReadyAsync(ct))
        {
            SetStatus(new ContinuousStatus(ContinuousState.NoModel, 0, null, null, inputIds.Count, null));
            return false;
        }

        var now = _time.GetUtcNow().UtcDateTime;
        var minStart = now - CatchUpWindow;
        // Folga na ponta: gravação ainda sendo escrita joga fora o áudio do fim.
        var maxEnd = now - SettleDelay;

        var pending = db.Segments.AsNoTracking()
            .Where(x => x.Transcription == SegmentTranscription.Pending
                     && x.Status == SegmentStatus.Available
                     && inputIds.Contains(x.AudioInputId)
                     && x.StartUtc >= minStart
                     && x.EndUtc <= maxEnd);

        var count = await pending.CountAsync(ct);
        var next = await pending.OrderBy(x => x.StartUtc).FirstOrDefaultAsync(ct);

        SetStatus(new ContinuousStatus(
            next == null ? ContinuousState.UpToDate : ContinuousState.Working,
            count, next?.StartUtc, _secondsPerMinute, inputIds.Count, _lastError));

        if (next == null) return false;

        await TranscribeSegmentAsync(next, s.RecordingsRoot, ct);
        return true;
    }

    /// <summary>RMS abaixo do qual o minuto é tratado como silêncio e não vai ao Whisper.</summary>
    private const double SilenceRms = 0.003;

    /// <summary>
    /// Se o trecho de <paramref name="segment"/> dentro de <paramref name="window"/>
    /// (a gravação mais <see cref="Overlap"/> de cada lado) é silêncio.
    /// </summary>
    private static bool IsSilent(RecordingWindow window, Segment segment)
    {
        var from = (int)Math.Max(0, (segment.StartUtc - window.StartUtc).TotalSeconds * window.SampleRate);
        var to = (int)Math.Min(window.Samples.Length, (segment.EndUtc - window.StartUtc).TotalSeconds * window.SampleRate);
        if (to <= from) return true;

        double sum = 0;
        for (var i = from; i < to; i++) sum += window.Samples[i] * window.Samples[i];
        return Math.Sqrt(sum / (to - from)) < SilenceRms;
    }

    /// <summary>
    /// Transcreve o minuto do segmento, com a sobreposição de cada lado, grava as
    /// frases e marca o segmento como transcrito; numa falha, marca-o como falho.
    /// </summary>
    private async Task TranscribeSegmentAsync(Segment segment, string recordingsRoot, CancellationToken ct)
    {
        try
        {
            // O minuto inteiro, mais a sobreposição de cada lado.
            var window = await _loader.LoadAsync(segment.AudioInputId,
                segment.StartUtc - Overlap, segment.EndUtc + Overlap,
                recordingsRoot, TranscriptionService.SampleRate, ct);

            var phrases = new List<TranscriptSegment>();
            if (!IsSilent(window, segment))
            {
                var watch = Stopwatch.StartNew();
                var raw = await _transcriber.TranscribePhrasesAsync(window.Samples, ct);
                watch.Stop();

                phrases = KeepPhrasesOf(segment, window.StartUtc, raw);

                UpdatePace(watch.Elapsed.TotalSeconds,
                    (segment.EndUtc - segment.StartUtc).TotalMinutes);
            }

            await SaveAsync(segment.Id, phrases, SegmentTranscription.Done, ct);
            _lastError = null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Falha ao transcrever o segmento {Path}", segment.RelativePath);
            _lastError = ex.Message;
            await SaveAsync(segment.Id, new List<TranscriptSegment>(), SegmentTranscription.Failed, ct);
        }
    }

    /// <summary>
    /// As frases de <paramref name="raw"/> que começam dentro de
    /// <paramref name="segment"/>, limpas e em horário absoluto.
    /// </summary>
    internal static List<TranscriptSegment> KeepPhrasesOf(
        Segment segment,
        DateTime windowStartUtc,
        IReadOnlyList<TranscribedPhrase> raw)
    {
        var phrases = new List<TranscriptSegment>();
        string? previous = null;
        foreach (var p in raw)
        {
            var absolute = windowStartUtc + p.Start;
            if (absolute < segment.StartUtc || absolute >= segment.EndUtc) continue;

            var text = Clean(p.Text);
            if (text == null
                // O Whisper pode repetir a frase anterior logo em seguida.
                || string.Equals(text, previous, StringComparison.OrdinalIgnoreCase)) continue;

            previous = text;
            var end = windowStartUtc + p.End;
            phrases.Add(new TranscriptSegment
            {
                AudioInputId = segment.AudioInputId,
                StartUtc = absolute,
                EndUtc = end > absolute ? end : absolute,
                Text = text.Length > 2000 ? text[..2000] : text,
            });
        }

        return phrases;
    }

    internal static string? Clean(string text)
    {
        var t = Tags.Replace(text, " ");
        t = Regex.Replace(t, @"\s+", " ").Trim();
        if (t.Length < 2 || !t.Any(char.IsLetterOrDigit)) return null;
        return Hallucination.IsMatch(t) ? null : t;
    }

    /// <summary>
    /// Mede o ritmo (média móvel a cada minuto) em segundos de processamento por
    /// minuto de áudio.
    /// </summary>
    private void UpdatePace(double seconds, double audioMinutes)
    {
        if (audioMinutes <= 0) return;
        var instant = seconds / audioMinutes;
        _secondsPerMinute = _secondsPerMinute == null
            ? instant
            : _secondsPerMinute.Value * 0.8 + instant * 0.2;
    }

    private async Task SaveAsync(long segmentId, List<TranscriptSegment> phrases, SegmentTranscription state, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        db.TranscriptSegments.AddRange(phrases);
        await db.SaveChangesAsync(ct);
        await db.Segments.Where(x => x.Id == segmentId)
            .ExecuteUpdateAsync(u => u.SetProperty(x => x.Transcription, state), ct);
        await tx.CommitAsync(ct);
    }

    private void LogState(ContinuousStatus status)
    {
        _stateLogged = true;
        switch (status.State)
        {
            case ContinuousState.Off:
                _logger.LogInformation("Transcrição contínua: desligada nas Configurações");
                break;
            case ContinuousState.NoInputs:
                _logger.LogWarning("Transcrição contínua: ligada, mas nenhuma emissora habilitada está marcada para transcrever");
                break;
            case ContinuousState.NoModel:
                _logger.LogWarning("Transcrição contínua: ligada para {Count} emissora(s), mas o modelo do Whisper não foi baixado",
                    status.InputCount);
                break;
            default:
                _logger.LogInformation("Transcrição contínua: ativa para {Count} emissora(s), {Pending} minuto(s) na fila",
                    status.InputCount, status.PendingMinutes);
                break;
        }
    }

    private static (ContinuousState State, int InputCount) LogGroup(ContinuousStatus s) =>
        s.State is ContinuousState.UpToDate or ContinuousState.Working
            ? (ContinuousState.Working, s.InputCount)
            : (s.State, 0);

    private void SetStatus(ContinuousStatus status)
    {
        var changed = status != Status;
        if (!_stateLogged || LogGroup(status) != LogGroup(Status))
        {
            LogState(status);
        }

        Status = status;
        if (changed) StatusChanged?.Invoke(this, EventArgs.Empty);
    }
}
