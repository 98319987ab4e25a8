using System.Text;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using JaltaBex.Matching;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace JaltaBex.Transcription;

/// <summary>
/// Transcrição automática (Configurações → "Transcrever automaticamente"): os testemunhais já
/// auditados que ainda não têm transcrição são transcritos depois que a janela deles fecha,
/// do mesmo jeito que o botão "Transcrever" da tela de Auditoria (o spot detectado, senão a
/// janela estrita). Desligada, não toca em nada.
/// </summary>
public sealed class AutoTranscriptionService : BackgroundService
{
    /// <summary>Espera entre passadas.</summary>
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(30);

    private readonly IDbContextFactory<AuditorDbContext> _dbFactory;
    private readonly SettingsService _settings;
    private readonly ScheduleService _schedule;
    private readonly RecordingWindowLoader _loader;
    private readonly IPhraseTranscriber _transcriber;
    private readonly ILogger<AutoTranscriptionService> _logger;
    private readonly TimeProvider _time;
    /// <summary>Itens que falharam nesta sessão: não voltam a cada passada.</summary>
    private readonly HashSet<long> _failed = [];

    public AutoTranscriptionService(
        IDbContextFactory<AuditorDbContext> dbFactory,
        SettingsService settings,
        ScheduleService schedule,
        RecordingWindowLoader loader,
        IPhraseTranscriber transcriber,
        ILogger<AutoTranscriptionService> log,
        TimeProvider? time = null)
    {
        _dbFactory = dbFactory;
        _settings = settings;
        _schedule = schedule;
        _loader = loader;
        _transcriber = transcriber;
        _logger = log;
        _time = time ?? TimeProvider.System;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try { await RunOnceAsync(stoppingToken); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogError(ex, "Falha no ciclo da transcrição automática");
                }

                await Task.Delay(Every, _time, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Desligado com o programa.
        }
    }

    /// <summary>
    /// Uma passada: transcreve os testemunhais auditados, sem transcrição, cuja janela já fechou
    /// (dentro de <see cref="ContinuousTranscriptionService.CatchUpWindow"/>). Devolve quantos.
    /// </summary>
    public async Task<int> RunOnceAsync(CancellationToken ct)
    {
        var s = await _settings.GetAsync(ct);
        if (!s.AutoTranscribe || !await _transcriber.IsReadyAsync(ct)) return 0;

        var now = _time.GetUtcNow().UtcDateTime;
        var since = now - ContinuousTranscriptionService.CatchUpWindow;

        List<ScheduleItem> candidates;
        await using (var db = await _dbFactory.CreateDbContextAsync(ct))
        {
            candidates = await db.ScheduleItems.AsNoTracking()
                .Include(i => i.Spot)
                .Include(i => i.Result)
                .Where(i => i.Spot!.Kind == SpotKind.LiveRead
                         && i.Result != null && i.Result.TranscribedUtc == null
                         && i.ScheduledUtc >= since && i.ScheduledUtc <= now)
                .OrderBy(i => i.ScheduledUtc)
                .ToListAsync(ct);
        }

        var done = 0;
        foreach (var item in candidates)
        {
            ct.ThrowIfCancellationRequested();
            // A janela precisa ter fechado (e a gravação assentado) antes de ser ouvida.
            if (_failed.Contains(item.Id) || AuditRules.FirstCheckUtc(item, item.Spot!.DurationSeconds) > now) continue;
            try
            {
                await TranscribeAsync(item, s.RecordingsRoot, ct);
                done++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _failed.Add(item.Id);
                _logger.LogWarning(ex, "Transcrição automática: falha no item {Id}", item.Id);
            }
        }

        return done;
    }

    /// <summary>O trecho do item (<see cref="TranscriptionService.ClipFor"/>), frase a frase com o [mm:ss] de cada uma.</summary>
    private async Task TranscribeAsync(ScheduleItem item, string recordingsRoot, CancellationToken ct)
    {
        var (start, end) = TranscriptionService.ClipFor(item);
        var window = await _loader.LoadAsync(item.AudioInputId, start, end, recordingsRoot, TranscriptionService.SampleRate, ct);
        var phrases = await _transcriber.TranscribePhrasesAsync(window.Samples, ct);

        var sb = new StringBuilder();
        foreach (var phrase in phrases)
            sb.Append('[').Append(phrase.Start.ToString(@"mm\:ss")).Append("] ").AppendLine(phrase.Text);
        var text = sb.ToString().TrimEnd();
        if (text.Length == 0) text = "(sem fala reconhecida)";

        await _schedule.SaveTranscriptAsync(item.Result!.Id, text, ct);
        _logger.LogInformation("Transcrição automática gravada para o item {Id}", item.Id);
    }
}
