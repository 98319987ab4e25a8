using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace JaltaBex.Data;

/// <summary>Uma cópia do banco em disco: caminho, data e hora de criação e tamanho.</summary>
public sealed record BackupFile(string Path, DateTime CreatedLocal, long SizeBytes);

/// <summary>Resultado de um ciclo: o backup criado e o retorno da limpeza.</summary>
public sealed record BackupResult(
    BackupFile File,
    TimeSpan Elapsed,
    IReadOnlyList<string> Deleted);

/// <summary>
/// Cópias do banco, compactadas em zip, na pasta de backup configurada. A cópia usa a Online Backup API
/// do SQLite, que copia um banco em WAL de forma consistente sem parar a aplicação.
/// </summary>
public sealed class DatabaseBackupService
{
    private readonly SettingsService settings;
    private readonly ILogger<DatabaseBackupService> log;
    private string? databaseFile;
    public const int RetentionDays = 30;

    public const string Prefix = "auditor-backup-";
    public const string Extension = ".zip";
    private const string StampFormat = "yyyy-MM-dd_HH-mm-ss";

    /// <summary>Nome do arquivo dentro do zip.</summary>
    public const string EntryName = "auditor.db";

    private readonly SemaphoreSlim _running = new(1, 1);

    public DatabaseBackupService(
        SettingsService settings,
        ILogger<DatabaseBackupService> log,
        string? databaseFile = null)
    {
        this.settings = settings;
        this.log = log;
        this.databaseFile = databaseFile;
    }

    /// <summary>Disparado ao fim de toda tentativa, com sucesso ou não.</summary>
    public event EventHandler? Completed;

    /// <summary>Último erro do ciclo (para o tooltip). <c>null</c> se o último ciclo correu bem.</summary>
    public string? LastError { get; private set; }

    /// <summary>Verdadeiro durante um ciclo.</summary>
    public bool IsRunning => _running.CurrentCount == 0;

    /// <summary>
    /// Cria um backup e executa a limpeza.
    /// </summary>
    public async Task<BackupResult> RunAsync(string reason, CancellationToken ct = default)
    {
        // Cycles never overlap: a second caller waits here until the current one releases, and a
        // cancelled wait throws before the try, so the semaphore is not released by a cycle that
        // never acquired it.
        await _running.WaitAsync(ct);
        var watch = Stopwatch.StartNew();
        try
        {
            var policy = await settings.GetAsync(ct);
            // The copy runs on the thread pool because the SQLite backup, integrity check and zip
            // are all synchronous and can take seconds on a large database.
            var backup = await Task.Run(
                () => CreateBackup(databaseFile ?? DataPaths.DatabaseFile, policy.BackupRoot, DateTime.Now),
                ct);
            // Cleanup runs only after a successful copy, so a failing backup never removes the
            // older copies that remain the only good ones.
            var deleted = Cleanup(policy.BackupRoot, DateOnly.FromDateTime(DateTime.Now));
            LastError = null;
            log.LogInformation(
                "Backup do banco ({Reason}): {File}, {Size:N1} MB em {Seconds:0.0} s; {Deleted} cópia(s) antiga(s) apagada(s)",
                reason, backup.Path, backup.SizeBytes / 1_048_576.0, watch.Elapsed.TotalSeconds, deleted.Count);
            return new BackupResult(backup, watch.Elapsed, deleted);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException or InvalidDataException)
        {
            LastError = ex.Message;
            log.LogError(ex, "Falha no backup do banco ({Reason})", reason);
            throw;
        }
        finally
        {
            _running.Release();
            // Raised after the release, so a handler that reads IsRunning sees false and can start
            // another cycle.
            Completed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Cria o arquivo a partir do banco em <paramref name="databaseFile"/> dentro de <paramref name="folder"/>.
    /// O nome carrega a data e hora da criação. É gravado primeiro num arquivo
    /// temporário e só renomeado ao fim, para o arquivo de destino nunca aparecer pela metade.
    /// </summary>
    public static BackupFile CreateBackup(string databaseFile, string folder, DateTime nowLocal)
    {
        if (!File.Exists(databaseFile)) throw new FileNotFoundException("Banco de dados não encontrado.", databaseFile);
        Directory.CreateDirectory(folder);

        // With "yyyy-MM-dd_HH-mm-ss", 2024-03-05 14:07:09 gives
        // "auditor-backup-2024-03-05_14-07-09"; two cycles in the same second share a name and the
        // later one replaces the earlier.
        var stem = Prefix + nowLocal.ToString(StampFormat, CultureInfo.InvariantCulture);
        var final = Path.Combine(folder, stem + Extension);
        // The temporary names start with a dot and end in ".tmp", so List and Cleanup never match
        // them against the prefix and ".zip" pattern.
        var snapshot = Path.Combine(folder, "." + stem + ".db.tmp");
        var partial = Path.Combine(folder, "." + stem + ".zip.tmp");
        try
        {
            // Pooling is off so the connections really close at the end of the block and leave no
            // handle on the snapshot, which is checked, zipped and then deleted.
            using (var source = new SqliteConnection(DataPaths.ConnectionString(databaseFile) + ";Pooling=False"))
            using (var destination = new SqliteConnection(DataPaths.ConnectionString(snapshot) + ";Pooling=False"))
            {
                source.Open();
                destination.Open();
                // Sem nome de base é "main" nos dois lados; o destino é o arquivo recém-criado, que está vazio.
                source.BackupDatabase(destination);
            }

            // The check opens the snapshot, not the live database, so a damaged copy is rejected
            // before it can replace a good archive.
            using (var check = new SqliteConnection(DataPaths.ConnectionString(snapshot) + ";Mode=ReadOnly;Pooling=False"))
            {
                check.Open();
                using var command = check.CreateCommand();
                command.CommandText = "PRAGMA integrity_check";
                var result = command.ExecuteScalar() as string;
                if (result != "ok")
                    throw new InvalidDataException("A cópia do banco não passou na verificação de integridade: " + result);
            }

            using (var zip = ZipFile.Open(partial, ZipArchiveMode.Create))
                zip.CreateEntryFromFile(snapshot, EntryName, CompressionLevel.Optimal);
            // The rename is the only step that makes the final name appear, so readers see either
            // a complete zip or none.
            File.Move(partial, final, overwrite: true);
            return new BackupFile(final, nowLocal, new FileInfo(final).Length);
        }
        finally
        {
            // Runs on success and on failure, so a failed cycle leaves no temporary files behind;
            // the snapshot keeps the live database's WAL mode, so the check leaves its -wal/-shm.
            TryDelete(snapshot);
            TryDelete(snapshot + "-wal");
            TryDelete(snapshot + "-shm");
            TryDelete(partial);
        }
    }

    /// <summary>Cópias existentes, das mais recentes para as mais antigas. A data vem do nome do arquivo.</summary>
    public static IReadOnlyList<BackupFile> List(string folder)
        => !Directory.Exists(folder)
            ? Array.Empty<BackupFile>()
            : Directory.EnumerateFiles(folder, Prefix + "*" + Extension)
                .Select(f => (Path: f, Stamp: StampOf(f)))
                .Where(x => x.Stamp is not null)
                .Select(x => new BackupFile(x.Path, x.Stamp!.Value, new FileInfo(x.Path).Length))
                .OrderByDescending(b => b.CreatedLocal)
                .ToList();

    /// <summary>Data e hora em que o arquivo foi criado, lida do nome. <c>null</c> para qualquer outro arquivo.</summary>
    public static DateTime? StampOf(string path)
    {
        var name = Path.GetFileName(path);
        if (!name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
            || !name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
            return null;
        return DateTime.TryParseExact(
            name[Prefix.Length..^Extension.Length],
            StampFormat,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var stamp)
            ? stamp
            : null;
    }

    /// <summary>
    /// Apaga as cópias com mais de <paramref name="keepDays"/> dias e só elas. Uma cópia que não puder ser
    /// apagada fica para a próxima limpeza.
    /// </summary>
    public static IReadOnlyList<string> Cleanup(string folder, DateOnly today, int keepDays = RetentionDays)
    {
        // With keepDays 30 and today 2024-03-31, the limit is 2024-03-01; copies from that day
        // onward stay, and only earlier days are deleted.
        var oldestKept = today.AddDays(-keepDays);
        var deleted = new List<string>();
        // The age comes from the name rather than the file time, so a copied or restored file
        // keeps its original date.
        foreach (var backup in List(folder).Where(b => DateOnly.FromDateTime(b.CreatedLocal) < oldestKept))
            if (TryDelete(backup.Path)) deleted.Add(backup.Path);
        return deleted;
    }

    /// <summary>
    /// Se o backup do dia deve rodar agora: já passou o horário <paramref name="time"/> e ainda não há
    /// cópia feita hoje.
    /// </summary>
    public static bool IsDue(DateTime nowLocal, TimeOnly time, DateTime? lastBackupLocal)
    {
        // Before the set hour it is never due, even if the last copy is several days old.
        if (TimeOnly.FromDateTime(nowLocal) < time) return false;
        if (lastBackupLocal is null) return true;
        // Only calendar days are compared: a copy made at 23:59 yesterday still makes today due
        // once the hour has passed.
        return lastBackupLocal.Value.Date < nowLocal.Date;
    }

    private static bool TryDelete(string path)
    {
        try
        {
            // A file that is already gone counts as deleted and returns true.
            if (File.Exists(path)) File.Delete(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Arquivo em uso: fica para a próxima vez.
            return false;
        }
    }
}
