using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using JaltaBex.Audio;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;

namespace JaltaBex.Matching;

/// <summary>
/// Exclusão TOTAL de uma entrada (áudio): a entrada, todos os seus registros, TODOS os áudios
/// gravados e TODOS os inserts dela. Ação irreversível — exige o mesmo código de confirmação da
/// exclusão de log, com exibição do que será apagado antes de confirmar.
/// </summary>
public class InputPurgeService(
    IDbContextFactory<AuditorDbContext> dbFactory,
    SettingsService settings,
    RecorderManager recorders,
    FingerprintService fingerprints,
    ScheduleService schedule,
    ILogger<InputPurgeService> log)
{
    /// <summary>Contagem do que será apagado (para a tela de confirmação).</summary>
    public async Task<PurgeSummary> GetSummaryAsync(int inputId, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var input = await db.AudioInputs.AsNoTracking().FirstOrDefaultAsync(i => i.Id == inputId, ct)
                    ?? throw new ArgumentException("Entrada não encontrada.");
        var s = await settings.GetAsync(ct);

        var spotFiles = await db.Spots.Where(x => x.AudioInputId == inputId).Select(x => x.FileName).ToListAsync(ct);
        // Directory enumeration blocks, so it runs off the calling thread.
        var (recFiles, recBytes) = await Task.Run(() => FolderStats(RecordingFolder(s.RecordingsRoot, input.FolderName)), ct);
        // Only spot files still on disk are counted, so SpotFiles can be lower than Spots.
        var spotPaths = spotFiles.Select(f => Path.Combine(s.SpotsRoot, f)).Where(File.Exists).ToList();

        return new PurgeSummary(inputId, input.Name,
            Spots: spotFiles.Count,
            ScheduleItems: await db.ScheduleItems.CountAsync(i => i.AudioInputId == inputId || i.Spot.AudioInputId == inputId, ct),
            AuditResults: await db.AuditResults.CountAsync(r => r.ScheduleItem.AudioInputId == inputId
                                                           || r.ScheduleItem.Spot.AudioInputId == inputId, ct),
            Segments: await db.Segments.CountAsync(x => x.AudioInputId == inputId, ct),
            Transcripts: await db.TranscriptSegments.CountAsync(x => x.AudioInputId == inputId, ct),
            RecordingFiles: recFiles,
            RecordingBytes: recBytes,
            SpotFiles: spotPaths.Count,
            SpotBytes: spotPaths.Sum(p => new FileInfo(p).Length));
    }

    /// <summary>Apaga tudo da entrada. Valida o código antes de qualquer efeito.</summary>
    public async Task<PurgeResult> PurgeAsync(int inputId, string expectedCode, string typedCode,
        CancellationToken ct = default)
    {
        // The code is checked before anything else runs, so a wrong code leaves recording, rows
        // and files untouched.
        if (!ConfirmationCode.Matches(expectedCode, typedCode))
            throw new InvalidOperationException("O código de confirmação não confere. Nada foi apagado.");

        var summary = await GetSummaryAsync(inputId, ct);
        var s = await settings.GetAsync(ct);

        // 1) Encerra a gravação (libera os descritores dos arquivos antes de apagá-los).
        await recorders.StopInputAsync(inputId, ct);

        // 2) Registros no banco (ordem dos filhos) + remoção da entrada, numa transação.
        string folder;
        // Folder and spot names are read before the rows go, because after the commit nothing is
        // left to look them up from.
        List<(int Id, string FileName)> spotFiles;
        await using (var db = await dbFactory.CreateDbContextAsync(ct))
        {
            folder = await db.AudioInputs.Where(i => i.Id == inputId).Select(i => i.FolderName).SingleAsync(ct);
            spotFiles = (await db.Spots.Where(x => x.AudioInputId == inputId)
                .Select(x => new { x.Id, x.FileName }).ToListAsync(ct))
                .Select(x => (x.Id, x.FileName)).ToList();

            await using var tx = await db.Database.BeginTransactionAsync(ct);
            // ExecuteDeleteAsync sends SQL straight to the database without the change tracker, so
            // the order is chosen by hand: results before the schedule items they reference.
            await db.AuditResults.Where(r => r.ScheduleItem.AudioInputId == inputId
                                             || r.ScheduleItem.Spot.AudioInputId == inputId).ExecuteDeleteAsync(ct);
            // Items of other inputs that point at this input's spots go too; otherwise deleting
            // the spots would hit their references.
            await db.ScheduleItems.Where(i => i.AudioInputId == inputId
                                              || i.Spot.AudioInputId == inputId).ExecuteDeleteAsync(ct);
            await db.Spots.Where(x => x.AudioInputId == inputId).ExecuteDeleteAsync(ct);
            await db.Segments.Where(x => x.AudioInputId == inputId).ExecuteDeleteAsync(ct);
            await db.VideoSegments.Where(x => x.AudioInputId == inputId).ExecuteDeleteAsync(ct);
            await db.TranscriptSegments.Where(x => x.AudioInputId == inputId).ExecuteDeleteAsync(ct);
            // The input row goes last, after every child that points at it.
            await db.AudioInputs.Where(i => i.Id == inputId).ExecuteDeleteAsync(ct);
            await tx.CommitAsync(ct);
        }

        log.LogWarning("Entrada {Input} excluída com todos os dados", summary.InputName);

        // 3) Arquivos (pasta configurada + pasta efetiva, se o gravador migrou), Spots e caches.
        var failed = new List<string>();
        // Files are deleted only after the commit, so a failed transaction leaves recordings on
        // disk; a file failure does not undo the database delete and only lands in the failed
        // list.
        DeleteFolder(RecordingFolder(s.RecordingsRoot, folder), failed);
        // If the recorder writes under a different root than the settings, that copy is removed
        // too; an empty root is skipped so the folder name is not resolved against the working
        // directory.
        if (!string.Equals(recorders.RecordingsRoot, s.RecordingsRoot, StringComparison.OrdinalIgnoreCase)
            && recorders.RecordingsRoot.Length > 0)
            DeleteFolder(RecordingFolder(recorders.RecordingsRoot, folder), failed);

        foreach (var (id, file) in spotFiles)
        {
            // An empty name would make the path the spots root itself, so it is skipped.
            if (file.Length > 0) DeleteFile(Path.Combine(s.SpotsRoot, file), failed);
            fingerprints.Invalidate(id); // tira os fingerprints da memória de busca em tempo real
        }
        // Not recursive: the per-input spot folder is only removed once it is empty.
        DeleteFolderIfEmpty(Path.Combine(s.SpotsRoot, folder)); // pasta própria por entrada

        // 3½) Remove o dispositivo da lista do gravador (ele foi parado no início), para um
        // dispositivo eventualmente reaberto não continuar agendado — o que reabriria o arquivo
        // já apagado na próxima troca de hora.
        await recorders.ReloadInputAsync(inputId, ct);

        schedule.NotifyChanged();

        // The caller gets the paths that could not be removed; the purge itself still stands.
        return new PurgeResult(summary, failed);
    }

    /// <summary>Caminho da pasta de gravação de uma entrada, validado contra traversal de caminho.</summary>
    internal static string RecordingFolder(string root, string folderName)
    {
        // Separators, drive colons, "." and ".." are rejected so the recursive delete cannot leave
        // the root, e.g. "..\\x" or "C:" throws.
        if (string.IsNullOrWhiteSpace(folderName) || folderName.IndexOfAny(['\\', '/', ':']) >= 0
            || folderName == "." || folderName == "..")
            throw new InvalidOperationException($"Nome de pasta inválido: \"{folderName}\".");
        return Path.Combine(root, folderName);
    }

    private static (int Files, long Bytes) FolderStats(string folder)
    {
        // A missing folder counts as 0 files and 0 bytes rather than failing the summary.
        if (!Directory.Exists(folder)) return (0, 0);
        var files = new DirectoryInfo(folder)
            .EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
            .ToList();
        return (files.Count, files.Sum(f => f.Length));
    }

    private void DeleteFolder(string folder, List<string> failed)
    {
        if (!Directory.Exists(folder)) return;
        try { Directory.Delete(folder, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.LogWarning(ex, "Não foi possível apagar {Folder}", folder);
            failed.Add(folder);
        }
    }

    private void DeleteFile(string path, List<string> failed)
    {
        if (!File.Exists(path)) return;
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.LogWarning(ex, "Não foi possível apagar {File}", path);
            failed.Add(path);
        }
    }

    private static void DeleteFolderIfEmpty(string folder)
    {
        try
        {
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                Directory.Delete(folder);
        }
        catch (IOException) { } // se o Windows ainda segura algum arquivo, deixa como está
        catch (UnauthorizedAccessException) { }
    }
}
