using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using JaltaBex.Matching;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace JaltaBex.Api;

/// <summary>
/// Pasta assistida de importação: o plantel coloca na pasta o JSON do dia junto das músicas e
/// deixa o programa importar sozinho — a rotina operacional continua a mesma do Radialista
/// (salvar o JSON lá), e a Vinheta manda um arquivo só (gera o pacote inteiro antes). Cada JSON
/// vai para "Importados" ou "Com erro" — e nunca há remoção nem sobrescrita. Roda no próprio
/// processo, que é no Windows uma instância interativa do Auditor (tray): a pasta e o banco são
/// locais, sempre acessíveis, e a bandeja mostra que deu certo ou o motivo.
/// </summary>
public sealed class ImportFolderService(
    IntegrationService integration,
    ImportService importer,
    SettingsService settings,
    Func<bool> licensed,
    ILogger<ImportFolderService> log,
    TimeProvider? time = null) : BackgroundService
{
    public const string ImportedFolder = "Importados";
    public const string FailedFolder = "Com erro";

    private static readonly TimeSpan ScanEvery = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan MissingFileWait = TimeSpan.FromMinutes(10);

    private readonly TimeProvider _time = time ?? TimeProvider.System;
    /// <summary>
    /// Capacity 1 with DropWrite merges any burst of watcher or settings events into a single
    /// pending wake-up. Extra writes are dropped while one is still unread, so the loop scans once
    /// per burst.
    /// </summary>
    private readonly Channel<bool> _signal = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(capacity: 1) { FullMode = BoundedChannelFullMode.DropWrite });
    // Estabilidade por crescimento: o JSON só é importado depois de ficar o mesmo por um tempo.
    private readonly Dictionary<string, (long Size, DateTime Modified, DateTime Since)> _seen =
        new(StringComparer.OrdinalIgnoreCase);
    private FileSystemWatcher? _watcher;

    // Folder/Problem/Changed são o estado que a bandeja exibe (aviso de falta de licença ou de
    // pasta inacessível), re-lido só quando muda.
    public string? Folder { get; private set; }
    public string? Problem { get; private set; }
    public event EventHandler? Changed;

    /// <summary>Pasta efetiva — a do banco, ou export-dir/Importar como padrão.</summary>
    public static string ResolveFolder(IntegrationSettings s, AppSettings app) => string.IsNullOrWhiteSpace(s.ImportFolder)
        ? Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(app.ExportsRoot)) ?? app.ExportsRoot, "Importar")
        : s.ImportFolder;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A settings change wakes the loop, so a new folder or on/off state applies without
        // waiting for the timer.
        integration.SettingsChanged += (_, _) => _signal.Writer.TryWrite(true);
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try { await ScanAsync(stoppingToken); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { log.LogError(ex, "Pasta de importação: falha na varredura"); }

                // Waits for a signal or ScanEvery, whichever comes first. The timeout cancels only
                // the linked source, and that cancellation is swallowed below.
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                wait.CancelAfter(ScanEvery);
                try { await _signal.Reader.ReadAsync(wait.Token); }
                catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested) { }
                // Folga antes de falar de novo com o disco — poupa a plataforma (watchers podem
                // reportar o mesmo conjunto de arquivos em várias operações em sequência).
                await Task.Delay(TimeSpan.FromSeconds(3), _time, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        finally
        {
            _watcher?.Dispose();
        }
    }

    /// <summary>Uma passada: importa todo JSON estável da pasta. Expostos para teste.</summary>
    public async Task<int> ScanAsync(CancellationToken ct)
    {
        IntegrationSettings s = await integration.GetSettingsAsync(ct);
        // Disabling clears Folder and Problem and disposes the watcher.
        if (!s.FolderEnabled) { SetFolder(null, null); return 0; }
        AppSettings app = await settings.GetAsync(ct);
        var folder = ResolveFolder(s, app);
        try { Directory.CreateDirectory(folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { SetFolder(folder, $"Não foi possível acessar a pasta {folder}: {ex.Message}"); return 0; }

        // Without a license nothing is read or moved. The files stay where they are until a later
        // scan.
        if (!licensed())
        { SetFolder(folder, "Sem licença: os arquivos ficam na pasta e são importados quando a licença estiver ativa."); return 0; }
        SetFolder(folder, null);

        var imported = 0;
        var now = _time.GetUtcNow().UtcDateTime;
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Sorting by name gives a deterministic import order within one scan.
        foreach (var json in Directory.EnumerateFiles(folder, "*.json", SearchOption.TopDirectoryOnly).Order())
        {
            ct.ThrowIfCancellationRequested();
            present.Add(json);
            var info = new FileInfo(json);
            // A JSON is imported only on a later scan that finds the same size and write time as
            // the previous one. The first sighting, or any change, just records the state and
            // skips the file. Since keeps the time of the first sighting even after changes.
            if (!_seen.TryGetValue(json, out var prev) || prev.Size != info.Length || prev.Modified != info.LastWriteTimeUtc)
            { _seen[json] = (info.Length, info.LastWriteTimeUtc, _seen.TryGetValue(json, out var old) ? old.Since : now); continue; }
            if (!CanOpenExclusively(json))
                continue; // ainda sendo gravado pelo Radialista (compartilhado) — do lado de cá, um OpenRead daria [Errado] falso
            var referenced = ReferencedFiles(json, folder);
            // The missing-file grace is counted from the first sighting, not the last change. If a
            // JSON was first seen at 10:00 and its audio never arrives, it is imported at the
            // first stable scan from 10:10 on, with only the files that exist.
            if (referenced.Any(a => !File.Exists(a)) && now - prev.Since < MissingFileWait)
                continue; // o plantel geralmente manda os arquivos junto do JSON, com tolerância de MissingFileWait
            if (referenced.Where(File.Exists).Any(a => !CanOpenExclusively(a)))
                continue; // áudio sendo gravado pelo Radialista (compartilhado) — o JSON aparece depois que o pacote inteiro terminou
            await ImportOneAsync(folder, json, referenced.Where(File.Exists).ToList(), ct);
            // The JSON has been moved away, so its stability entry is dropped.
            _seen.Remove(json);
            imported++;
        }
        // Entries for JSON files no longer in the folder are pruned, so the map only holds files
        // still present.
        foreach (var gone in _seen.Keys.Where(k => !present.Contains(k)).ToList())
            _seen.Remove(gone); // arquivo foi removido sem virar importado — some do mapa
        return imported;
    }

    private async Task ImportOneAsync(string folder, string json, List<string> audio, CancellationToken ct)
    {
        var started = _time.GetUtcNow().UtcDateTime;
        var name = Path.GetFileName(json);
        ImportReport report;
        // Only these exception types become a failed report that moves the files to FailedFolder.
        // Any other exception propagates to the scan loop, leaves the JSON in place and keeps its
        // _seen entry, so it is retried on a later scan.
        try { report = await importer.ImportAsync(json, ct); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        { report = new ImportReport(); report.Errors.Add(ex.Message); }

        var subfolder = Path.Combine(folder, report.Success ? ImportedFolder : FailedFolder, started.ToLocalTime().ToString("yyyy-MM-dd"));
        // Every file from one import gets the same prefix, for example 143005_, so the JSON, its
        // audio and its error report group together.
        var stamp = started.ToLocalTime().ToString("HHmmss") + "_"; // colisões e ordem dentro do dia
        Directory.CreateDirectory(subfolder);
        Move(json, Path.Combine(subfolder, stamp + name));
        foreach (var a in audio)
        {
            var rel = Path.GetRelativePath(folder, a);
            // Audio in a subfolder keeps that relative subfolder under the dated folder, with the
            // prefix added to the file name only.
            var target = Path.Combine(subfolder, Path.GetDirectoryName(rel) is { Length: > 0 } d ? Path.Combine(d, stamp + Path.GetFileName(a)) : stamp + rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            Move(a, target);
        }
        if (!report.Success)
        {
            var textLog = Path.Combine(subfolder, stamp + Path.GetFileNameWithoutExtension(name) + ".erros.txt");
            await File.WriteAllTextAsync(textLog,
                $"Importação de {name} em {started.ToLocalTime():dd/MM/yyyy HH:mm:ss}: nada foi importado.\r\n\r\n{string.Join("\r\n", report.Errors)}\r\n", Encoding.UTF8, ct);
        }
        var summary = report.Success
            ? $"{report.SpotsCreated} spot(s) novo(s), {report.SpotsUpdated} atualizado(s), {report.ScheduleCreated} horário(s), {report.PeriodsCreated} período(s)"
            : $"{report.Errors.Count} erro(s): {report.Errors.FirstOrDefault()}";
        await integration.LogAsync(new IntegrationLog
        {
            Origin = IntegrationOrigin.Folder, Source = name,
            Action = "Importação", Success = report.Success, StatusCode = report.Success ? 200 : 422,
            Summary = summary, DurationMs = (int)(_time.GetUtcNow().UtcDateTime - started).TotalMilliseconds,
        }, ct);
        log.Log(report.Success ? LogLevel.Information : LogLevel.Warning,
            "Pasta de importação: {File} → {Summary}", name, summary);
    }

    /// <summary>
    /// Arquivos referenciados pelo JSON (spots[].file) dentro da pasta, em caminhos absolutos —
    /// nunca qualquer caminho que o JSON mencione (um .json comprometido não manda nada para fora).
    /// Expostos para teste.
    /// </summary>
    public static List<string> ReferencedFiles(string json, string folder)
    {
        var found = new List<string>();
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(json),
                documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
                    as JsonObject;
            var dir = Path.GetDirectoryName(Path.GetFullPath(json));
            var fence = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
            if (root?.FirstOrDefault(p => p.Key.Equals("spots", StringComparison.OrdinalIgnoreCase)).Value is JsonArray spots)
                foreach (var spot in spots.OfType<JsonObject>())
                    if (spot.FirstOrDefault(p => p.Key.Equals("file", StringComparison.OrdinalIgnoreCase)).Value is { } f && f.GetValueKind() == JsonValueKind.String
                        && f.GetValue<string>() is { } fileName && !string.IsNullOrWhiteSpace(fileName))
                    {
                        // The fence ends with a separator, so a sibling folder sharing a prefix
                        // does not match. With a folder of C:\Importar, C:\Importar2\a.mp3 is
                        // rejected. GetFullPath collapses ".." first, so "..\x.mp3" is checked
                        // after it has been resolved.
                        var full = Path.GetFullPath(Path.IsPathRooted(fileName) ? fileName : Path.Combine(dir!, fileName));
                        if (full.StartsWith(fence, StringComparison.OrdinalIgnoreCase)) found.Add(full);
                    }
        }
        catch (Exception ex) when (ex is JsonException or IOException or ArgumentException or NotSupportedException) { }
        return found.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Pode abrir em modo exclusivo? Um arquivo acabado de chegar ainda pode estar sendo gravado
    /// pelo Radialista/player (streaming de áudio faz essa janela durar minutos) — importar agora
    /// viraria o registro [Errado] permanente para um arquivo que ainda vai existir de verdade.
    /// </summary>
    private static bool CanOpenExclusively(string path)
    {
        // FileShare.None fails while any other process still holds a handle, which is the signal
        // that writing is not finished.
        try { using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None); return true; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    private static void Move(string from, string to)
    {
        if (!File.Exists(from)) return;
        // If the target already exists, six hex characters from a new Guid are appended, so a file
        // is never overwritten.
        if (File.Exists(to)) to = Path.Combine(Path.GetDirectoryName(to)!, Path.GetFileNameWithoutExtension(to) + "_" + Guid.NewGuid().ToString("N")[..6] + Path.GetExtension(to));
        File.Move(from, to);
    }

    private void SetFolder(string? folder, string? problem)
    {
        // Changed fires only when Folder or Problem actually differs, so the tray is not refreshed
        // on every scan.
        var changed = Folder != folder || Problem != problem;
        Folder = folder; Problem = problem;
        if (folder is null)
        { _watcher?.Dispose(); _watcher = null; }
        else if (_watcher?.Path != folder && Directory.Exists(folder))
        {
            _watcher?.Dispose();
            try
            {
                _watcher = new FileSystemWatcher(folder)
                {
                    IncludeSubdirectories = false,
                    EnableRaisingEvents = true,
                };
                _watcher.Created += (_, _) => _signal.Writer.TryWrite(true);
                _watcher.Changed += (_, _) => _signal.Writer.TryWrite(true);
                _watcher.Renamed += (_, _) => _signal.Writer.TryWrite(true);
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
            { log.LogWarning(ex, "Pasta de importação: aviso de arquivo novo indisponível; varre a cada 30 s"); }
        }
        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }
}
