using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using Microsoft.Extensions.Logging;

namespace JaltaBex.Reporting;

/// <summary>
/// Publica o relatório no endereço remoto configurado: monta a pasta local (extrai os trechos de
/// áudio, copia as miniaturas e grava o HTML), envia, limpa o que passou da retenção e registra a
/// data da última publicação.
/// </summary>
public sealed class ReportPublisher
{
    public ReportPublisher(ReportService reports, ReportPublishSettingsService publishSettings,
        SettingsService settings, IRemoteFolderFactory remote, IClipExporter clips, ILogger<ReportPublisher> log,
        SealPackageBuilder? seal = null)
    {
        _reports = reports;
        _publishSettings = publishSettings;
        _settings = settings;
        _remote = remote;
        _clips = clips;
        _log = log;
        _seal = seal;
    }
    private readonly ReportService _reports;
    private readonly ReportPublishSettingsService _publishSettings;
    private readonly SettingsService _settings;
    private readonly IRemoteFolderFactory _remote;
    private readonly IClipExporter _clips;
    private readonly ILogger<ReportPublisher> _log;
    private readonly SealPackageBuilder? _seal;

    /// <summary>Subpasta dos áudios de cada item, junto do HTML gerado.</summary>
    public const string AudioFolder = "audio";

    /// <summary>Nome da página do relatório no pacote e da lista de relatórios no diretório remoto.</summary>
    public const string IndexFile = "index.html";

    /// <summary>Subpasta das cópias das miniaturas das comprovações.</summary>
    public const string ThumbFolder = "miniaturas";

    /// <summary>Identifica, no fim do nome da pasta, quando ela foi gerada (<c>AAAAMMDD-HHmmss</c>).</summary>
    private const string StampFormat = "yyyyMMdd-HHmmss";

    /// <summary>Folga posta antes e depois do detectado, para o ouvinte ouvir o spot inteiro.</summary>
    public static readonly TimeSpan ClipMargin = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Janela do trecho de áudio de um resultado: desde um pouco antes da detecção até um pouco
    /// depois do fim. Sem fim conhecido usa-se a duração do comercial do item (ou 30 s).
    /// <c>null</c> quando o item não teve detecção ou o resultado não é de veiculação.
    /// </summary>
    public static (DateTime Start, DateTime End)? ClipWindow(ScheduleItem item)
    {
        // The window is shifted by ClipMargin on both sides, so a spot detected at 10:00:00 with a
        // known end at 10:00:30 yields 09:59:55 to 10:00:35.
        var r = item.Result;
        if (r?.DetectedUtc is not { } start) return null;
        // Only aired, off-schedule or partial results get a clip; any other status has nothing on
        // air worth hearing.
        if (r.Status is not (AuditStatus.Aired or AuditStatus.OffSchedule or AuditStatus.Partial))
            return null;
        // An end not after the start is treated as unknown and falls through to the spot duration.
        if (r.DetectedEndUtc is { } end && end > start)
            return (start - ClipMargin, end + ClipMargin);
        // A spot duration below one second is raised to one second, so the window never collapses;
        // a missing spot uses 30 s, giving start-5 s to start+35 s.
        var duration = TimeSpan.FromSeconds(Math.Max(1d, item.Spot?.DurationSeconds ?? 30d));
        return (start - ClipMargin, start + duration + ClipMargin);
    }

    /// <summary>
    /// Nome da pasta do pacote de uma execução: o código de <see cref="ReportService.BaseName"/>
    /// mais <c>AAAAMMDD-HHmmss</c> do envio, hora local, que desempata relatórios do mesmo código e
    /// registra quando o pacote foi gerado.
    /// </summary>
    public static string PackageName(ReportRequest request, DateTime nowLocal) =>
        ReportService.BaseName(request) + "_" + nowLocal.ToString(StampFormat, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Quando a pasta foi gerada; <c>null</c> for pasta estranha à retenção, ficando-lhe quieta.</summary>
    public static DateTime? StampOf(string folderName) => ReportIndex.Parse(folderName)?.GeneratedLocal;

    /// <summary>
    /// Monta a pasta do relatório na pasta local de exportações (extrai os áudios, copia as
    /// miniaturas e grava o HTML); só a montagem, sem enviar.
    /// </summary>
    /// <param name="request">Período, produtora, contratante e filtros do relatório.</param>
    /// <param name="progress">Andamento da montagem; pode ser <c>null</c>.</param>
    /// <exception cref="OperationCanceledException">Durante a extração dos trechos de áudio, ao pegar <paramref name="ct"/>.</exception>
    /// <returns>O pacote montado na pasta local; um trecho que não foi possível extrair apenas é omitido.</returns>
    public async Task<ReportPackage> BuildPackageAsync(ReportRequest request,
        IProgress<PublishProgress>? progress, CancellationToken ct)
    {
        var (items, inputName) = await _reports.LoadAsync(request, ct);
        var exportsRoot = (await _settings.GetAsync(ct)).ExportsRoot;
        // A montagem pode ser longa e o usuário, desistir com ela no fim: o que sobrou na pasta local
        // do pacote desistido não interessa a ninguém — remove-se inteiro antes de repassar a desistência.
        var name = PackageName(request, DateTime.Now);
        var folder = Path.Combine(exportsRoot, name);
        var audioFolder = Path.Combine(folder, AudioFolder);
        // Creating the audio subfolder also creates the package folder, which the cleanup below
        // relies on being present.
        Directory.CreateDirectory(audioFolder);

        var settings = await _publishSettings.GetAsync(ct);
        // A blank web base means no public link; otherwise the folder name is escaped so spaces or
        // accents survive in the URL.
        var publicUrl = string.IsNullOrWhiteSpace(settings.WebBaseUrl)
            ? null
            : settings.WebBaseUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(name);
        try
        {
            return await BuildPackageCoreAsync(request, items, inputName, name, folder, audioFolder,
                publicUrl, progress, ct);
        }
        catch
        {
            // Any failure or cancellation removes the partial local package before the exception
            // is rethrown unchanged.
            DeleteLocalPackage(folder);
            throw;
        }
    }

    private async Task<ReportPackage> BuildPackageCoreAsync(ReportRequest request, IReadOnlyList<ScheduleItem> items,
        string inputName, string name, string folder, string audioFolder, string? publicUrl,
        IProgress<PublishProgress>? progress, CancellationToken ct)
    {
        // Items without an audio input are left out here even when they have a clip window, so
        // they never get an audio link or seal.
        var withClip = items.Where(i => ClipWindow(i) is not null && i.AudioInput is not null).ToList();
        var urls = new Dictionary<long, string>();          // relativa ao index → onde a célula aponta
        var files = new List<string>();                     // caminhos locais dos áudios
        var failures = 0;
        for (var n = 0; n < withClip.Count; n++)
        {
            // Cancellation is checked between clips, so it takes effect no later than after the
            // current extraction.
            ct.ThrowIfCancellationRequested();
            progress?.Report(new PublishProgress("Extraindo os trechos de áudio", n, withClip.Count));
            var item = withClip[n];
            var (start, end) = ClipWindow(item)!.Value;
            // The four-digit counter prefix keeps file names unique and ordered even when input,
            // spot and time coincide.
            var file = $"{n + 1:0000}_" +
                       $"{RecordingPaths.ToFolderName(item.AudioInput!.Name)}_" +
                       $"{RecordingPaths.ToFolderName(item.Spot?.Code ?? "spot")}_" +
                       $"{item.Result!.DetectedUtc!.Value.ToLocalTime():yyyyMMdd-HHmmss}.mp3";
            try
            {
                await _clips.ExportClipAsync(item.AudioInput!, start, end, Path.Combine(audioFolder, file), ct);
                // The link is recorded only after a successful export, so the HTML never points at
                // a clip that was not written.
                urls[item.Id] = $"{AudioFolder}/{file}";
                files.Add(Path.Combine(audioFolder, file));
            }
            catch (Exception ex) when (ex is IOException or ArgumentException
                or InvalidOperationException or UnauthorizedAccessException)
            {
                // A failed clip is counted and logged but does not stop the package; only the
                // listed exception types are absorbed.
                failures++;
                _log.LogWarning(ex, "Trecho de áudio não extraído para o relatório ({Input} {When})",
                    item.AudioInput!.Name, start.ToLocalTime());
            }
        }
        progress?.Report(new PublishProgress("Extraindo os trechos de áudio", withClip.Count, withClip.Count));
        // Lacre: pasta própria com a evidência comprovada, a página para conferi-la e a etiqueta das
        // confirmações pedidas. Falha de montagem não pode derrubar o relatório.
        SealPackageBuilder.Result? sealed_ = null;
        // The seal is built only from items whose clip was actually extracted; with no clips there
        // is nothing to seal.
        if (_seal is not null && urls.Count > 0)
        {
            progress?.Report(new PublishProgress("Preparando a verificação do lacre", withClip.Count, withClip.Count));
            try
            {
                // Exceptions other than the three caught below, including cancellation, propagate
                // and discard the whole package.
                sealed_ = await _seal.BuildAsync(withClip.Where(i => urls.ContainsKey(i.Id))
                    .Select(i => (i, urls[i.Id])).ToList(), folder, publicUrl, DateTime.UtcNow, ct);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                _log.LogWarning(ex, "Verificação pública não incluída no relatório");
            }
        }

        var thumbFiles = new List<string>();
        // Thumbnails are copied after the seal so a failed copy affects only that item's image.
        var thumbs = await CopyThumbnailsAsync(items, folder, thumbFiles, ct);

        var html = await ReportService.RenderAsync(request, items, inputName,
            i => urls.GetValueOrDefault(i.Id),
            indexLink: $"../{IndexFile}",          // o relatório fica um nível abaixo da lista de relatórios
            verifyFor: i => sealed_?.Items.TryGetValue(i.Id, out var s) == true
                ? (publicUrl is not null ? SealPackageBuilder.OfficialUrl(publicUrl, s.Item1) : $"verificar.html?item={s.Item1}", s.Item2)
                : null,
            verifyWaiting: i => sealed_?.Waiting.Contains(i.Id) == true,
            thumbFor: i => thumbs.GetValueOrDefault(i.Id));
        var index = Path.Combine(folder, IndexFile);
        await File.WriteAllTextAsync(index, html, ct);
        // Seal files are gathered from disk rather than from the builder result, and
        // verificar.html is added only if it exists.
        var sealFiles = Directory.Exists(Path.Combine(folder, "lacre"))
            ? Directory.EnumerateFiles(Path.Combine(folder, "lacre"), "*", SearchOption.AllDirectories)
                .Append(Path.Combine(folder, "verificar.html")).Where(File.Exists).ToList()
            : new List<string>();
        // Seal and thumbnail files travel together in SealFiles; the uploader maps both by their
        // path relative to the package folder.
        return new ReportPackage(name, folder, index, files, failures, sealFiles.Concat(thumbFiles).ToList());
    }

    /// <summary>
    /// Copia as miniaturas das comprovações para a subpasta <see cref="ThumbFolder"/> do pacote,
    /// como <c>&lt;id do item&gt;.jpg</c>; a que não puder ser copiada fica de fora do relatório.
    /// </summary>
    private async Task<Dictionary<long, string>> CopyThumbnailsAsync(IReadOnlyList<ScheduleItem> items,
        string folder, List<string> files, CancellationToken ct)
    {
        var root = (await _settings.GetAsync(ct)).RecordingsRoot;
        var thumbs = new Dictionary<long, string>();
        foreach (var item in items)
        {
            var src = ReportService.ThumbnailFor(item, root);
            if (src is null) continue;
            var name = $"{item.Id}.jpg";
            var dest = Path.Combine(folder, ThumbFolder, name);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(src, dest, overwrite: true);
                thumbs[item.Id] = $"{ThumbFolder}/{name}";
                files.Add(dest);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.LogWarning(ex, "Miniatura não incluída no relatório ({File})", src);
            }
        }
        return thumbs;
    }

    /// <summary>
    /// Exporta a pasta do relatório e a envia ao endereço remoto configurado: monta as pastas
    /// locais (áudios, miniaturas e HTML, ver <c>BuildPackageAsync</c>), envia tudo por FTP/SFTP,
    /// apaga no servidor os relatórios com mais de <c>RetentionDays</c> dias, atualiza a lista de
    /// relatórios e registra a data da última publicação.
    /// </summary>
    /// <param name="request">Período, produtora, contratante e filtros do relatório.</param>
    /// <param name="progress">Andamento da geração; pode ser <c>null</c>.</param>
    /// <exception cref="RemoteException">O endereço remoto não está configurado, não fecha ou a conexão ou gravação falhou.</exception>
    /// <exception cref="OperationCanceledException">Ao pegar <paramref name="ct"/>, em qualquer parte do processo.</exception>
    /// <returns>O pacote, a pasta remota, o link, os bytes enviados, os relatórios apagados e a lista de relatórios.</returns>
    public async Task<PublishResult> PublishAsync(ReportRequest request, IProgress<PublishProgress>? progress,
        CancellationToken ct)
    {
        var s = await _publishSettings.GetAsync(ct);
        var problems = ReportPublishSettingsService.Validate(s);
        if (problems.Count > 0)
            throw new RemoteException(string.Join(Environment.NewLine, problems), null);

        // Validation runs before building, so invalid settings never cost an audio extraction.
        var package = await BuildPackageAsync(request, progress, ct);
        try
        {
            return await UploadPackageAsync(package, s, progress, ct);
        }
        finally
        {
            // The local copy is deleted whether the upload succeeds, fails or is cancelled.
            DeleteLocalPackage(package.Folder);
        }
    }

    private async Task<PublishResult> UploadPackageAsync(ReportPackage package, ReportPublishSettings s,
        IProgress<PublishProgress>? progress, CancellationToken ct)
    {
        var remoteFolder = RemotePath.Combine(s.RemoteFolder, package.Name);
        var seal = (package.SealFiles ?? Array.Empty<string>())
            .Select(f => (Local: f, Remote: RemotePath.Combine(remoteFolder, Path.GetRelativePath(package.Folder, f).Replace('\\', '/'))))
            .ToList();
        // The index is appended last, so the report page appears on the server only after all its
        // audio and seal files are up.
        var uploads = package.AudioFiles
            .Select(f => (Local: f, Remote: RemotePath.Combine(remoteFolder, AudioFolder, Path.GetFileName(f))))
            .Concat(seal)
            .Append((Local: package.IndexPath, Remote: RemotePath.Combine(remoteFolder, IndexFile)))
            .ToList();

        // The password is decrypted only here and handed straight to the remote factory.
        var server = _remote.Create(s, SecretProtector.Unprotect(s.ProtectedPassword));
        try
        {
            progress?.Report(new PublishProgress("Conectando ao servidor", 0, uploads.Count));
            await server.ConnectAsync(ct);
            await server.EnsureDirectoryAsync(RemotePath.Combine(remoteFolder, AudioFolder), ct);
            // As subpastas do lacre e das miniaturas precisam existir antes do envio dos arquivos.
            var sealDirs = seal.Select(u => u.Remote[..u.Remote.LastIndexOf('/')]).Distinct();
            foreach (var dir in sealDirs)
                await server.EnsureDirectoryAsync(dir, ct);
            long bytes = 0;
            for (var n = 0; n < uploads.Count; n++)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report(new PublishProgress("Enviando ao servidor", n, uploads.Count));
                await server.UploadAsync(uploads[n].Local, uploads[n].Remote, ct);
                // Byte count uses the local file size after each upload, so it sums only files
                // already sent.
                bytes += new FileInfo(uploads[n].Local).Length;
            }
            progress?.Report(new PublishProgress("Enviando ao servidor", uploads.Count, uploads.Count));

            // Cleanup runs after the upload, so a failed upload never deletes older reports.
            var deleted = await CleanupAsync(server, s, DateTime.Now, ct);
            progress?.Report(new PublishProgress("Atualizando o índice dos relatórios", uploads.Count, uploads.Count));
            // The list is regenerated after cleanup so deleted folders no longer appear in it; its
            // failure is returned, not thrown.
            var indexError = await UpdateIndexAsync(server, s, DateTime.Now, ct);
            var url = s.WebBaseUrl is { } b ? $"{b}/{Uri.EscapeDataString(package.Name)}/{IndexFile}" : null;
            var indexUrl = s.WebBaseUrl is { } wb ? wb + "/" + IndexFile : null;
            // The publish date is recorded even when the list update failed, since the report
            // itself is on the server.
            await _publishSettings.RecordPublishAsync(url, ct);
            _log.LogInformation("Relatório publicado ({Protocol}) em {Host}{Folder}: {Files} arquivo(s), {Size:N1} MB; " +
                "{Deleted} relatório(s) antigo(s) apagado(s); link {Url}",
                s.Protocol, s.Host, remoteFolder, uploads.Count, bytes / 1_048_576d, deleted.Count, url ?? "(sem endereço web)");
            return new PublishResult(package, remoteFolder, url, bytes, deleted, indexUrl, indexError);
        }
        finally
        {
            if (server is not null) await server.DisposeAsync();
        }
    }

    private void DeleteLocalPackage(string folder)
    {
        try
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(ex, "Não foi possível apagar a cópia local do relatório enviado: {Folder}", folder);
        }
    }

    /// <summary>
    /// Lista as subpastas do diretório remoto e apaga as de pacotes de relatório com mais de
    /// <c>RetentionDays</c> dias. Uma pasta de nome estranho nunca é apagada.
    /// </summary>
    internal async Task<IReadOnlyList<string>> CleanupAsync(IRemoteFolder server, ReportPublishSettings s,
        DateTime nowLocal, CancellationToken ct)
    {
        var deleted = new List<string>();
        try
        {
            // Retention compares dates only: with 30 days, on the 31st any folder stamped before
            // the 1st is removed, and one stamped on the 1st stays.
            var limit = nowLocal.Date.AddDays(-s.RetentionDays);
            foreach (var name in await server.ListDirectoriesAsync(s.RemoteFolder, ct))
            {
                // Folders whose name does not parse to a stamp are skipped, so unrelated folders
                // in the remote root are never deleted.
                if (StampOf(name) is not { } stamp || stamp.Date >= limit) continue;
                await server.DeleteDirectoryAsync(RemotePath.Combine(s.RemoteFolder, name), ct);
                deleted.Add(name);
            }
        }
        catch (RemoteException ex)
        {
            _log.LogWarning(ex, "Não foi possível apagar relatórios antigos do servidor");
        }
        return deleted;
    }

    /// <summary>
    /// Regenera a página que lista os relatórios publicados na raiz do diretório remoto, a partir
    /// das pastas que estão lá agora — a dos relatórios antigos some dela conforme são apagados.
    /// Devolve o erro quando o servidor a recusa; falha na hora de montar a página propaga.
    /// </summary>
    internal async Task<string?> UpdateIndexAsync(IRemoteFolder server, ReportPublishSettings s,
        DateTime nowLocal, CancellationToken ct)
    {
        // A unique temporary name keeps concurrent publications from overwriting each other's list
        // file.
        var local = Path.Combine(Path.GetTempPath(), $"auditor-indice-{Guid.NewGuid():N}.html");
        try
        {
            var names = await server.ListDirectoriesAsync(s.RemoteFolder, ct);
            var html = await ReportIndex.RenderAsync(names, nowLocal, s.RetentionDays);
            await File.WriteAllTextAsync(local, html, ct);
            await server.UploadAsync(local, RemotePath.Combine(s.RemoteFolder, IndexFile), ct);
            return null;
        }
        catch (RemoteException ex)
        {
            _log.LogWarning(ex, "Não foi possível atualizar o índice dos relatórios no servidor");
            return ex.Message;
        }
        finally
        {
            // The temporary file is removed on every path, including failures while rendering.
            File.Delete(local);
        }
    }

    /// <summary>
    /// Conecta, cria a pasta remota se preciso, envia um arquivo de teste e o apaga.
    /// Usa as credenciais do formulário, sem gravá-las.
    /// </summary>
    /// <exception cref="RemoteException">A configuração é inválida ou a conexão ou a gravação no servidor falharam.</exception>
    /// <exception cref="OperationCanceledException">Ao pegar <paramref name="ct"/>, em qualquer parte do teste.</exception>
    /// <returns>Mensagem com o servidor, o protocolo e a pasta confirmados.</returns>
    public async Task<string> TestAsync(ReportPublishSettings s, string? password, CancellationToken ct)
    {
        // Normalize runs before Validate so the test checks the same values that saving would
        // keep.
        ReportPublishSettingsService.Normalize(s);
        var problems = ReportPublishSettingsService.Validate(s);
        if (problems.Count > 0)
            throw new RemoteException(string.Join(Environment.NewLine, problems), null);
        // The probe is written locally before connecting, so a local disk error surfaces before
        // any network work.
        var probe = Path.Combine(Path.GetTempPath(), $"auditor-teste-{Guid.NewGuid():N}.txt");
        await File.WriteAllTextAsync(probe, $"Teste do Auditor de Mídia em {DateTime.Now:dd/MM/yyyy HH:mm:ss}", ct);
        try
        {
            var server = _remote.Create(s, password);
            try
            {
                await server.ConnectAsync(ct);
                await server.EnsureDirectoryAsync(s.RemoteFolder, ct);
                var remote = RemotePath.Combine(s.RemoteFolder, ".auditor-teste.txt");
                await server.UploadAsync(probe, remote, ct);
                // The probe is removed right after upload, proving both write and delete rights on
                // the folder.
                await server.DeleteFileAsync(remote, ct);
                return $"Conectado em {s.Host}:{s.Port} ({s.Protocol}); a pasta {s.RemoteFolder} aceita gravação.";
            }
            finally
            {
                if (server is not null) await server.DisposeAsync();
            }
        }
        finally
        {
            File.Delete(probe);
        }
    }
}
