using System.Threading.Channels;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace JaltaBex.Matching;

/// <summary>
/// Audita os horários da grade cujas janelas já fecharam: o spot gravado pela impressão digital
/// (<see cref="AuditEngine"/>), o testemunhal pela transcrição (<see cref="LiveReadAuditor"/>).
/// Passada a janela estrita, só o "veiculado" é gravado; passada a estendida, o veredito final.
/// </summary>
public sealed class AuditSchedulerService(
    ScheduleService schedule,
    AuditEngine engine,
    LiveReadAuditor liveReads,
    ILogger<AuditSchedulerService> log,
    TimeProvider? time = null) : BackgroundService
{
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(30);
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    private readonly Channel<bool> _wake = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A grade mudou (importação, horário novo, reauditoria): olha já, sem esperar o ciclo.
        schedule.Changed += (_, _) => _wake.Writer.TryWrite(true);
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try { await RunOnceAsync(stoppingToken); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { log.LogError(ex, "Falha no ciclo da auditoria"); }

                using var wait = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                wait.CancelAfter(Every);
                try { await _wake.Reader.ReadAsync(wait.Token); }
                catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested) { }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    /// <summary>Uma passada: audita o que está pronto. Devolve quantos resultados foram gravados.</summary>
    public async Task<int> RunOnceAsync(CancellationToken ct = default)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        var saved = 0;
        foreach (var item in await schedule.GetPendingBeforeAsync(now, ct))
        {
            ct.ThrowIfCancellationRequested();
            if (item.Spot is not { } spot) continue;
            if (now < AuditRules.FirstCheckUtc(item, spot.DurationSeconds)) continue;
            var final = now >= AuditRules.FinalCheckUtc(item, spot.DurationSeconds);
            try
            {
                var result = spot.IsLiveRead
                    ? await AuditLiveReadAsync(item, final, now, ct)
                    : await engine.AuditAsync(item, final, ct);
                if (result is not null) saved++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log.LogError(ex, "Falha ao auditar {Spot} de {When:dd/MM HH:mm}", spot.Code, item.ScheduledUtc.ToLocalTime());
                // Na rodada final o erro vira o resultado, para o horário não ficar pendente para sempre.
                if (final)
                {
                    await schedule.SaveResultAsync(new AuditResult
                    {
                        ScheduleItemId = item.Id,
                        Status = AuditStatus.Error,
                        Message = ("Erro na auditoria: " + ex.Message) is var m && m.Length > 500 ? m[..500] : m,
                    }, ct);
                    saved++;
                }
            }
        }
        return saved;
    }

    private async Task<AuditResult?> AuditLiveReadAsync(ScheduleItem item, bool final, DateTime now, CancellationToken ct)
    {
        // O veredito final espera a transcrição da janela estendida chegar (ou ser dada como perdida).
        if (final)
        {
            var (from, to) = AuditRules.ExtendedWindow(item, item.Spot!.DurationSeconds);
            if (!await liveReads.IsTranscribedAsync(item.AudioInputId, from, to, now, ct)) return null;
        }
        var result = await liveReads.AuditAsync(item, final, ct);
        if (result is not null) await schedule.SaveResultAsync(result, ct);
        return result;
    }
}
