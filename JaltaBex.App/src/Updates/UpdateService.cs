/*
 * Keeps the installed app current. A timer calls CheckAsync three minutes after construction and
 * then every 24 hours; the check verifies the fetched manifest and keeps it in Available only when
 * it is newer than the installed version. DownloadAsync streams the installer to a temporary file,
 * enforcing the published size while reading and the SHA-256 afterwards, then moves it into place.
 * LaunchInstallerAsync checks the installer's digital signature, tries a database backup and
 * starts the installer silently. Available, LastError and LastCheckLocal are shared state, and
 * Changed is raised after each completed check.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using JaltaBex.App.ViewModels;
using JaltaBex.Core.Updates;
using JaltaBex.Data;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace JaltaBex.App.Updates;

/// <summary>
/// Verifica periodicamente o manifesto assinado de atualização, baixa o instalador conferindo tamanho e SHA-256
/// e, antes de iniciá-lo em modo silencioso, faz um backup da base.
/// </summary>
public sealed class UpdateService : IDisposable
{
    public const string BaseUrl = "https://downloads.example/download/jaltabex/";

    /// <summary>
    /// One client serves every call, and the ten-minute timeout has to cover the whole installer
    /// download, not just the manifest.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    readonly ILogger _log;
    readonly DatabaseBackupService _backup;
    readonly Timer _timer;

    public UpdateService(ILogger<UpdateService> log, DatabaseBackupService backup)
    {
        _log = log;
        _backup = backup;
        // The returned task is discarded, so CheckAsync has to handle the expected failures
        // itself; timer callbacks run on thread-pool threads, so Changed can be raised off the UI
        // thread.
        _timer = new Timer(_ => _ = CheckAsync(), null, TimeSpan.FromMinutes(3), TimeSpan.FromHours(24));
    }

    public string CurrentVersion => AboutViewModel.AppVersion;

    public UpdateInfo? Available { get; private set; }

    public DateTime? LastCheckLocal { get; private set; }

    public string? LastError { get; private set; }

    public event EventHandler? Changed;

    string Folder => Path.Combine(DataPaths.AppDataFolder, "atualizacao");

    public async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            // The tick count makes every request URL distinct, so no cache along the way can
            // return an older manifest.
            var json = await Http.GetStringAsync(BaseUrl + "jaltabex.json?t=" + DateTime.UtcNow.Ticks, ct);
            using var verifier = UpdateKeys.CreateVerifier();
            var info = UpdateManifest.Open(json, verifier);
            // If Open throws, this line is skipped and Available keeps whatever the previous check
            // stored.
            Available = UpdateManifest.IsNewer(info.Versao, CurrentVersion) ? info : null;
            LastError = null;
            if (Available is not null)
                _log.LogInformation("Atualização disponível: {Version} (instalada {Current})", info.Versao, CurrentVersion);
        }
        catch (UpdateException ex)
        {
            LastError = ex.Message;
            _log.LogWarning("Verificação de atualização recusada: {Reason}", ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            LastError = "Sem conexão com downloads.example.";
            _log.LogInformation("Verificação de atualização não foi possível: {Reason}", ex.Message);
        }

        // This line runs both on success and on the two handled failures, so listeners can refresh
        // either the result or LastError.
        LastCheckLocal = DateTime.Now;
        Changed?.Invoke(this, EventArgs.Empty);
        return Available;
    }

    public async Task<string> DownloadAsync(UpdateInfo info, IProgress<double>? progress, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Folder);
        // Instaladores de versões anteriores não servem mais.
        foreach (var old in Directory.EnumerateFiles(Folder, "*.exe")
                     .Where(f => !string.Equals(Path.GetFileName(f), info.Instalador, StringComparison.OrdinalIgnoreCase)))
        {
            try { File.Delete(old); } catch (IOException) { }
        }

        var path = Path.Combine(Folder, info.Instalador);
        // A complete earlier download is reused without network access; HashOf returns lowercase
        // hex, so this match works only if the manifest's Sha256 is lowercase too.
        if (File.Exists(path) && await HashOf(path, ct).ConfigureAwait(false) == info.Sha256)
            return path;

        // Writing under a side name means path only ever holds a file that has passed the checks
        // below.
        var temp = path + ".baixando";
        using (var response = await Http.GetAsync(BaseUrl + Uri.EscapeDataString(info.Instalador),
                   HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true);
            var buffer = new byte[1 << 20];
            long total = 0;
            int lastPercent = -1;
            int read;
            while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                // The size is checked before writing, so an oversized stream stops as soon as it
                // exceeds Tamanho; with Tamanho 0, the first byte trips this check, so the
                // division below is never reached.
                if (total + read > info.Tamanho)
                    throw new UpdateException("O instalador baixado é maior que o publicado: atualização recusada.", null);
                await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                total += read;
                // Example: with Tamanho 50,000,000 and total 1,048,576, percent is 2; reporting
                // only on a change keeps it to at most 101 reports.
                int percent = (int)(total * 100 / info.Tamanho);
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    progress?.Report((double)total / info.Tamanho);
                }
            }
        }

        // The length check catches a stream that ended early, and the hash check catches altered
        // content of the right length.
        if (new FileInfo(temp).Length != info.Tamanho || await HashOf(temp, ct).ConfigureAwait(false) != info.Sha256)
        {
            File.Delete(temp);
            throw new UpdateException("O instalador baixado não confere com o publicado (SHA-256): atualização recusada.", null);
        }

        File.Move(temp, path, true);
        _log.LogInformation("Instalador {File} baixado e conferido (SHA-256 ok)", info.Instalador);
        return path;
    }

    public async Task<bool> LaunchInstallerAsync(string installer, CancellationToken ct = default)
    {
        // A rejected installer is deleted so that the next DownloadAsync fetches it again instead
        // of reusing it.
        var problem = InstallerSignature.Problem(installer);
        if (problem is not null)
        {
            _log.LogError("Instalador {File} recusado: {Reason}", Path.GetFileName(installer), problem);
            try { File.Delete(installer); } catch (IOException) { }
            throw new UpdateException(problem, null);
        }
        _log.LogInformation("Instalador {File}: assinatura digital do fabricante conferida", Path.GetFileName(installer));

        try
        {
            // Backup failures of the listed types are logged and the update goes ahead; any other
            // exception propagates, and no installer is started.
            var backup = await _backup.RunAsync("atualizacao", ct);
            _log.LogInformation("Backup antes da atualização: {File}", backup.File.Path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or SqliteException)
        {
            _log.LogWarning(ex, "Backup antes da atualização falhou (segue a atualização)");
        }

        var logFile = Path.Combine(Folder, "instalacao.log");
        try
        {
            Process.Start(new ProcessStartInfo(installer,
                "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /RELANCAR /LOG=\"" + logFile + "\"") { UseShellExecute = true });
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // O usuário recusou a elevação no UAC.
            _log.LogInformation("Atualização cancelada na confirmação do Windows");
            // False tells the caller that no installer is running, so the app should stay open.
            return false;
        }

        _log.LogWarning("Instalador {File} iniciado: o programa vai fechar para atualizar", Path.GetFileName(installer));
        return true;
    }

    static async Task<string> HashOf(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        // SHA-256 produces 32 bytes, which becomes 64 lowercase hex characters.
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Disposing stops future checks but does not wait for a check that is already running.
    /// </summary>
    public void Dispose() => _timer.Dispose();
}
