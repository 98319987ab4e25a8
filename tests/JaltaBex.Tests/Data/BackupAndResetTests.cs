using JaltaBex.Core;
using JaltaBex.Data;
using JaltaBex.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using System.IO.Compression;
using Xunit;

namespace JaltaBex.Tests.Data;

/// <summary>O reset chama <c>SqliteConnection.ClearAllPools</c>, que fecha as conexões de todo o processo: estes testes rodam sozinhos.</summary>
[CollectionDefinition(nameof(BackupAndResetTests), DisableParallelization = true)]
public class BackupAndResetCollection { }

[Collection(nameof(BackupAndResetTests))]
public class BackupAndResetTests
{
    [Fact]
    public async Task A_backup_is_made_and_old_ones_pruned()
    {
        await using var t = await TestDb.CreateAsync();
        t.Services.AddSingleton<SettingsService>();
        // App.BuildHost cria o serviço sem arquivo (usa DataPaths.DatabaseFile); aqui aponta o banco temporário.
        t.Services.AddSingleton(sp => new DatabaseBackupService(sp.GetRequiredService<SettingsService>(), NullLogger<DatabaseBackupService>.Instance, t.File));
        var settings = t.Get<SettingsService>();
        var s = await settings.GetAsync();
        s.BackupRoot = Path.Combine(t.Folder, "Backup");
        await settings.SaveAsync(s);

        var old = Path.Combine(s.BackupRoot, DatabaseBackupService.Prefix + DateTime.Now.AddDays(-40).ToString("yyyy-MM-dd_HH-mm-ss") + DatabaseBackupService.Extension);
        var recent = Path.Combine(s.BackupRoot, DatabaseBackupService.Prefix + DateTime.Now.AddDays(-29).ToString("yyyy-MM-dd_HH-mm-ss") + DatabaseBackupService.Extension);
        Directory.CreateDirectory(s.BackupRoot);
        File.WriteAllText(old, "");
        File.WriteAllText(recent, "");

        var result = await t.Get<DatabaseBackupService>().RunAsync("teste");
        Assert.Equal([old], result.Deleted);
        Assert.True(File.Exists(recent));
        Assert.Equal(2, DatabaseBackupService.List(s.BackupRoot).Count);
        // Nenhum temporário fica na pasta (nem o -wal/-shm da cópia conferida): só os zips.
        Assert.Equal(new[] { recent, result.File.Path }.Order(), Directory.GetFiles(s.BackupRoot).Order());

        // O zip traz uma cópia do banco que abre e tem a configuração gravada.
        var copy = Path.Combine(t.Folder, "restaurado.db");
        using (var zip = ZipFile.OpenRead(result.File.Path)) zip.GetEntry(DatabaseBackupService.EntryName)!.ExtractToFile(copy);
        await using var db = new AuditorDbContext(new DbContextOptionsBuilder<AuditorDbContext>().UseSqlite(DataPaths.ConnectionString(copy)).Options);
        Assert.Equal(s.BackupRoot, (await db.Settings.SingleAsync()).BackupRoot);
    }

    [Fact]
    public async Task A_pending_reset_recreates_the_database_and_empties_folders_keeping_backups_and_logs()
    {
        await using var t = await TestDb.CreateAsync();
        t.Services.AddSingleton<SettingsService>();
        var settings = t.Get<SettingsService>();
        var s = await settings.GetAsync();
        // As pastas de mídia ficam fora da pasta de dados (que o reset protege).
        var media = t.Folder + "-midia";
        s.RecordingsRoot = Path.Combine(media, "Gravacoes");
        s.SpotsRoot = Path.Combine(media, "Spots");
        s.ExportsRoot = Path.Combine(media, "Exportacoes");
        // O backup dentro da pasta de gravações: ele fica, o resto sai.
        s.BackupRoot = Path.Combine(s.RecordingsRoot, "Backup");
        await settings.SaveAsync(s);
        await t.AddInputAsync();
        foreach (var f in new[] { Path.Combine(s.RecordingsRoot, "Radio", "2026-03-10", "08-00.mp3"), Path.Combine(s.SpotsRoot, "s1.mp3"),
                     Path.Combine(s.BackupRoot, "auditor-backup-2026-03-10_03-00-00.zip"), Path.Combine(t.Folder, "Logs", "auditor-2026-03-10.log") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(f)!);
            File.WriteAllText(f, "x");
        }

        // SystemReset.Default usa DataPaths.AppDataFolder; aqui a pasta de dados é a do banco temporário.
        var reset = new SystemReset(t.Folder);
        var plan = reset.Plan(await settings.GetAsync());
        Assert.Equal(3, plan.Folders.Count);
        Assert.All(plan.Folders, f => Assert.Null(f.Refused));

        reset.Schedule("AAAA1111", "aaaa1111", "BBBB2222", "BBBB2222");
        // Sem o argumento da linha de comando o pedido é descartado (e consumido).
        Assert.False(reset.TakePending([], DateTime.UtcNow, NullLogger.Instance));
        reset.Schedule("AAAA1111", "AAAA1111", "BBBB2222", "BBBB2222");
        Assert.True(reset.TakePending([SystemReset.Argument], DateTime.UtcNow, NullLogger.Instance));
        Assert.False(reset.TakePending([SystemReset.Argument], DateTime.UtcNow, NullLogger.Instance));

        var outcome = await reset.ExecuteAsync(NullLogger.Instance);
        Assert.Null(outcome.Error);
        Assert.Empty(outcome.Failed);
        Assert.False(File.Exists(t.File));
        Assert.Equal(["Backup"], Directory.GetFileSystemEntries(s.RecordingsRoot).Select(Path.GetFileName));
        Assert.Empty(Directory.GetFileSystemEntries(s.SpotsRoot));
        Assert.True(File.Exists(Path.Combine(s.BackupRoot, "auditor-backup-2026-03-10_03-00-00.zip")));
        Assert.True(File.Exists(Path.Combine(t.Folder, "Logs", "auditor-2026-03-10.log")));

        // Como no App.OnStartup: as migrações recriam o banco vazio.
        await using (var db = t.NewContext())
        {
            await db.Database.MigrateAsync();
            Assert.Empty(await db.AudioInputs.ToListAsync());
        }
        Directory.Delete(media, recursive: true);
    }
}
