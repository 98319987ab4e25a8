using JaltaBex.Data;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace JaltaBex.Matching;

/// <summary>
/// Faz o backup diário do banco no horário das Configurações (<c>BackupTime</c>), quando o backup
/// está ligado e ainda não há cópia de hoje na pasta de backup
/// (<see cref="DatabaseBackupService.IsDue"/>).
/// </summary>
public sealed class BackupSchedulerService(
    DatabaseBackupService backups,
    SettingsService settings,
    ILogger<BackupSchedulerService> log,
    TimeProvider? time = null) : BackgroundService
{
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(1);
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            using var timer = new PeriodicTimer(Every, _time);
            do
            {
                try { await RunOnceAsync(stoppingToken); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { log.LogError(ex, "Falha no agendamento do backup"); }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    /// <summary>Faz o backup se for a hora; devolve a cópia feita, ou nulo.</summary>
    public async Task<BackupResult?> RunOnceAsync(CancellationToken ct = default)
    {
        var s = await settings.GetAsync(ct);
        if (!s.BackupEnabled || backups.IsRunning) return null;
        var nowLocal = _time.GetLocalNow().DateTime;
        // A última cópia vem do nome dos arquivos na pasta, então um backup manual de hoje também conta.
        var last = DatabaseBackupService.List(s.BackupRoot).FirstOrDefault()?.CreatedLocal;
        if (!DatabaseBackupService.IsDue(nowLocal, s.BackupTime, last)) return null;
        return await backups.RunAsync("agendado", ct);
    }
}
