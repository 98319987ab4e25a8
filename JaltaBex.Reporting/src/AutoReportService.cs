using JaltaBex.Data;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace JaltaBex.Reporting;

/// <summary>
/// Relatório automático (Relatórios → envio automático): no horário configurado, depois da folga de
/// <see cref="ReportSchedule.Grace"/>, gera o relatório do ciclo de 24 h que terminou e o publica no
/// destino configurado. Com o computador desligado nessa hora, sai quando o programa abrir.
/// Sucesso grava o fim do ciclo (<c>AutoLastCycleEndLocal</c>); falha grava o motivo
/// (<c>AutoLastError</c>), avisa por <see cref="Failed"/> e tenta de novo depois de <see cref="RetryAfter"/>.
/// </summary>
public sealed class AutoReportService : BackgroundService
{
    /// <summary>Espera entre verificações (a configuração pode mudar a qualquer momento).</summary>
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(1);

    /// <summary>Depois de uma falha, o mesmo ciclo só é tentado de novo passado este tempo.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(30);

    private readonly ReportPublishSettingsService _publishSettings;
    private readonly ReportPublisher _publisher;
    private readonly ILogger<AutoReportService> _log;
    private readonly TimeProvider _time;
    private DateTime? _retryAtLocal;

    /// <summary>O envio automático não saiu; o texto diz por quê.</summary>
    public event EventHandler<string>? Failed;

    public AutoReportService(ReportPublishSettingsService publishSettings, ReportPublisher publisher,
        ILogger<AutoReportService> log, TimeProvider? time = null)
    {
        _publishSettings = publishSettings;
        _publisher = publisher;
        _log = log;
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
                    _log.LogError(ex, "Falha na verificação do relatório automático");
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
    /// Uma verificação: publica o ciclo vencido e ainda não enviado, se houver. Devolve true quando
    /// publicou.
    /// </summary>
    public async Task<bool> RunOnceAsync(CancellationToken ct)
    {
        var s = await _publishSettings.GetAsync(ct);
        // Só com o envio ligado e o automático marcado.
        if (!s.Enabled || !s.AutoEnabled) return false;

        var now = _time.GetLocalNow().DateTime;
        if (ReportSchedule.DueCycleEnd(now, s.AutoTime, s.AutoLastCycleEndLocal) is not { } cycleEnd) return false;
        if (_retryAtLocal is { } retry && now < retry) return false;

        try
        {
            var result = await _publisher.PublishAsync(ReportRequest.Cycle(cycleEnd), progress: null, ct);
            await _publishSettings.RecordAutoRunAsync(cycleEnd, null, ct);
            _retryAtLocal = null;
            _log.LogInformation("Relatório automático do ciclo até {CycleEnd:dd/MM/yyyy HH:mm} publicado: {Url}",
                cycleEnd, result.Url ?? result.RemoteFolder);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // O ciclo continua pendente: a próxima tentativa sai depois de RetryAfter.
            _retryAtLocal = now + RetryAfter;
            await _publishSettings.RecordAutoRunAsync(null, ex.Message, ct);
            _log.LogWarning(ex, "Relatório automático do ciclo até {CycleEnd:dd/MM/yyyy HH:mm} não foi enviado", cycleEnd);
            Failed?.Invoke(this, ex.Message);
            return false;
        }
    }
}
