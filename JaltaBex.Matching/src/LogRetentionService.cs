using JaltaBex.Data;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace JaltaBex.Matching;

/// <summary>
/// Apaga os arquivos de log diários (<see cref="LogFiles"/>) com mais de <see cref="KeepDays"/>
/// dias. O dia vem do nome do arquivo; o que não tem nome de log fica.
/// </summary>
public sealed class LogRetentionService(ILogger<LogRetentionService> log, TimeProvider? time = null, string? folder = null)
    : BackgroundService
{
    /// <summary>Dias de log mantidos, contando hoje.</summary>
    public const int KeepDays = 90;

    private static readonly TimeSpan Every = TimeSpan.FromHours(6);
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            using var timer = new PeriodicTimer(Every, _time);
            do
            {
                try { RunOnce(); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { log.LogError(ex, "Falha na limpeza dos logs"); }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    /// <summary>Uma limpeza; devolve os arquivos apagados.</summary>
    public IReadOnlyList<string> RunOnce()
    {
        var dir = folder ?? LogFiles.Folder;
        var deleted = new List<string>();
        if (!Directory.Exists(dir)) return deleted;
        var oldestKept = DateOnly.FromDateTime(_time.GetLocalNow().DateTime).AddDays(-(KeepDays - 1));
        foreach (var file in Directory.EnumerateFiles(dir, "auditor-*.log"))
        {
            if (LogFiles.DayOf(file) is not { } day || day >= oldestKept) continue;
            try
            {
                File.Delete(file);
                deleted.Add(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Arquivo em uso: fica para a próxima limpeza.
                log.LogWarning(ex, "Não foi possível apagar o log {File}", file);
            }
        }
        if (deleted.Count > 0) log.LogInformation("Logs antigos apagados: {Count}", deleted.Count);
        return deleted;
    }
}
