using System.IO.Compression;
using System.Security.Cryptography;
using JaltaBex.Data;
using Microsoft.Extensions.Logging;

namespace JaltaBex.Audio;

/// <summary>
/// O Deno (um runtime JavaScript) que o <c>yt-dlp</c> precisa para resolver os desafios de assinatura do YouTube:
/// é um programa separado do <c>yt-dlp</c>, que não vem no instalador e é baixado na primeira vez que é necessário,
/// a partir do site <c>github.com/denoland/deno</c>, confirmado por SHA-256 fixado aqui no código.
/// </summary>
public sealed class DenoRuntime
{
    /// <summary>
    /// One instance per process, built on first access with the default folder, version, hash and
    /// download address.
    /// </summary>
    public static DenoRuntime Shared => Default.Value;

    /// <summary>
    /// The version, the SHA-256 and the download address in Default must change together. The
    /// address carries the version too, and a hash from another build fails every download.
    /// </summary>
    public const string DefaultVersion = "2.9.8";
    public const string DefaultSha256 = "CBA84B26E0DF5AE7F74FC66B86A95B866872A86292EBD84FA1E959927EDD93BF";

    /// <summary>Tempo entre duas tentativas depois de uma falha: sem ele, um download novo começaria a cada reprodução.</summary>
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromHours(1);

    private readonly string _version;
    private readonly string _sha256;
    private readonly string _url;
    private readonly HttpClient _http;
    private readonly TimeProvider _time;
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Set only when a download fails; while it stays null, the next call always tries.
    /// </summary>
    private DateTime? _failedUtc;
    private string _status = "";

    /// <param name="folder">Onde o Deno é guardado: na pasta de dados do usuário.</param>
    public DenoRuntime(string folder, string version, string sha256, string url, HttpClient? http = null,
        TimeProvider? time = null)
    {
        Folder = folder;
        _version = version;
        _sha256 = sha256;
        _url = url;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        _time = time ?? TimeProvider.System;
    }

    public string Folder { get; }

    private string ExePath => Path.Combine(Folder, "deno.exe");

    private string VersionFile => Path.Combine(Folder, "versao.txt");

    private static readonly Lazy<DenoRuntime> Default = new(() => new DenoRuntime(
        Path.Combine(DataPaths.AppDataFolder, "deno"),
        DefaultVersion,
        DefaultSha256,
        "https://github.com/denoland/deno/releases/download/v2.9.8/deno-x86_64-pc-windows-msvc.zip"));

    /// <summary>Onde registrar o download; opcional.</summary>
    public ILogger? Log { get; set; }

    /// <summary>O executável do Deno, se ele já está instalado e inteiro; do contrário, <see langword="null"/>.</summary>
    public string? Executable
    {
        get
        {
            try
            {
                // Both the exe and a version file matching _version are required. Changing the
                // version therefore forces a new download over an existing install.
                return File.Exists(ExePath) && File.ReadAllText(VersionFile).Trim() == _version ? ExePath : null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    /// <summary>Avisa as páginas que o conectam: em que estado está o componente do YouTube.</summary>
    public event EventHandler<string>? StatusChanged;

    public string Status
    {
        get => _status;
        private set
        {
            _status = value;
            StatusChanged?.Invoke(this, value);
        }
    }

    /// <summary>Começa o download do Deno sem esperar pelo resultado: a reprodução que precisou dele não espera.</summary>
    public void EnsureInBackground()
    {
        // A count of zero means another call holds the lock and is downloading. Any race here is
        // harmless, because EnsureAsync checks again under the lock.
        if (Executable is not null || _lock.CurrentCount == 0)
        {
            return;
        }

        // The task is not observed. Expected failures are caught and logged inside EnsureAsync.
        _ = Task.Run(() => EnsureAsync());
    }

    /// <summary>
    /// Garante que o Deno está instalado e confere que ele é o certo: se já está, não faz nada. Se o download falha,
    /// o motivo vai para o <see cref="Log"/>, e o arquivo baixado é apagado. Várias chamadas ao mesmo
    /// tempo esperam na mesma fila (a <see cref="_lock"/>).
    /// </summary>
    public async Task<bool> EnsureAsync(CancellationToken ct = default)
    {
        if (Executable is not null)
        {
            return true;
        }

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        // The same part file is used on every attempt, and only the lock holder writes to it.
        var part = Path.Combine(Folder, "deno.zip.part");

        try
        {
            // Dentro da segunda chamada, já sem concorrente, a instalação pode ter terminado enquanto esta esperava.
            if (Executable is not null)
            {
                return true;
            }

            // Falhou há pouco: não tenta de novo (cada reprodução chama isto).
            if (_failedUtc is { } failed && _time.GetUtcNow().UtcDateTime - failed < RetryAfterFailure)
            {
                return false;
            }

            Directory.CreateDirectory(Folder);
            Status = "Baixando componente do YouTube (Deno)…";

            // ResponseHeadersRead streams the body to disk instead of buffering the whole archive
            // in memory.
            using (var response = await _http.GetAsync(_url, HttpCompletionOption.ResponseHeadersRead, ct)
                       .ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using var target = File.Create(part);

                var buffer = new byte[81920];
                long done = 0, lastReport = 0;
                int n;

                while ((n = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    done += n;

                    // De megabyte em megabyte, e nunca mais que isso: o status não pode virar o ruído da barra.
                    if (done - lastReport >= 1_000_000)
                    {
                        lastReport = done;
                        Status = $"Baixando componente do YouTube (Deno)… {done / 1_000_000} de {total.GetValueOrDefault() / 1_000_000} MB";
                    }
                }
            }

            // The hash is read only after the writing block has closed the file, so every byte
            // written is counted.
            await using (var downloaded = File.OpenRead(part))
            {
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(downloaded, ct).ConfigureAwait(false));

                if (!hash.Equals(_sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"o arquivo baixado não confere (SHA-256 {hash[..12]}…)");
                }
            }

            // The exe is extracted beside the target first, so a failed extraction never replaces
            // a working deno.exe.
            var novo = ExePath + ".novo";
            using (var zip = ZipFile.OpenRead(part))
            {
                (zip.Entries.FirstOrDefault(e => e.Name.Equals("deno.exe", StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("o pacote não tem o deno.exe"))
                    .ExtractToFile(novo, overwrite: true);
            }

            // Só aparece depois de o SHA-256 e o deno.exe terem sido conferidos: meio arquivo, nunca.
            File.Move(novo, ExePath, overwrite: true);
            // The version file is written last. If the process stops before this line, Executable
            // stays null and the next call downloads again.
            await File.WriteAllTextAsync(VersionFile, _version, ct).ConfigureAwait(false);

            Log?.LogInformation("Deno {Version} baixado para {Folder} (componente do YouTube)", _version, Folder);
            Status = "";
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException
                                      or UnauthorizedAccessException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            _failedUtc = _time.GetUtcNow().UtcDateTime;
            Log?.LogWarning("Não foi possível baixar o Deno (componente do YouTube): {Message}", e.Message);
            Status = "";
            return false;
        }
        finally
        {
            try
            {
                // This runs on success, failure and cancellation, so the archive is never left
                // behind on purpose.
                File.Delete(part);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // O arquivo incompleto fica na pasta; o próximo download o sobrescreve.
            }

            // The lock is released after the delete, so the next holder never finds this attempt's
            // part file still being removed.
            _lock.Release();
        }
    }
}
