using JaltaBex.Core.Entities;
using JaltaBex.Core.Integrity;
using JaltaBex.Data;

using Microsoft.Extensions.Logging;

using QRCoder;

using System.Globalization;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace JaltaBex.Reporting;

/// <summary>
/// Empacota a prova oficial: o lacre de cada minuto coberto por uma veiculação, os
/// comprovantes diários, o manifesto compacto de cada item (o que a página oficial lê para verificar)
/// e o QR de cada item. O pacote é autossuficiente: o áudio, o arquivo de origem do item e a
/// evidência continuam pelo relatório; a prova mora na pasta lacre.
/// </summary>
public sealed class SealPackageBuilder(SealProofService proofs, SettingsService settings, ILogger<SealPackageBuilder> log)
{
    /// <summary>Pasta da prova dentro do pacote.</summary>
    public const string Folder = "lacre";

    /// <summary>Página estática oficial de verificação, ao lado de <see cref="Folder"/> no pacote.</summary>
    public const string Page = "verificar.html";

    /// <summary>Página oficial da verificação; o QR aponta para o pacote carregado nela.</summary>
    public const string OfficialPage = "https://calrevik.example/verificar/";

    /// <summary>Arquivo na pasta do lacre que libera a consulta da página oficial na hospedagem.</summary>
    public const string CorsFile = ".htaccess";

    /// <summary>Conteúdo fixo: libera o CORS para a página oficial na hospedagem.</summary>
    public const string Cors = """
        # Verificação oficial da Calrevik Digital (calrevik.example/verificar/): permite à página ler os arquivos do lacre.
        Options -Indexes
        <IfModule mod_headers.c>
            Header set Access-Control-Allow-Origin "https://calrevik.example"
            Header append Vary Origin
        </IfModule>

        """;

    /// <summary>
    /// Inclui o lacre de cada item do lote; os itens sem minutos lacrados disponíveis ficam sem prova.
    /// </summary>
    public async Task<Result> BuildAsync(IReadOnlyList<(ScheduleItem Item, string ClipUrl)> clips, string packageFolder,
                                         string? publicUrl, DateTime nowUtc, CancellationToken ct)
    {
        var recordings = (await settings.GetAsync(ct)).RecordingsRoot;
        var dayProofs = new Dictionary<(int InputId, DateOnly Day), string?>(); // comprovante de cada dia: em "lacre/", referência na lista
        var items = new List<ProofItem>();                                      // na ordem dos itens do pacote — é o número impresso no relatório
        // Item → (número do item, caminho do PNG do QR no pacote).
        var numbers = new Dictionary<long, (int Number, string? Qr)>();
        var waiting = new HashSet<long>();
        var skipped = 0;
        foreach (var (item, clipUrl) in clips)
        {
            ct.ThrowIfCancellationRequested();
            if (ReportPublisher.ClipWindow(item) is not var (start, end)) continue;
            if (item.AudioInput is null) continue;

            // Os minutos que cobrem a janela — sem reconhecimento, sem minuto. Os dias são
            // fechados — a corrente se prova por dentro e carrega a digital de cada dia; um
            // dia ainda aberto traria a digital de uma corrente que evolui.
            var minutes = await proofs.CoveringAsync(item.AudioInputId, start, end, ct);
            if (minutes.Count == 0) { skipped++; continue; }
            // A single minute falling on a day that is not yet closed parks the whole item in
            // Waiting rather than Skipped, so the caller can retry it later without it counting as
            // unprovable.
            if (minutes.Any(m => !SealProofService.IsClosed(SealDays.DayOf(m.StartUtc), nowUtc))) { waiting.Add(item.Id); continue; }

            var entries = new List<ProofItemMinute>();
            foreach (var m in minutes)
            {
                var dayProof = await DayProofAsync(m.InputId, item.AudioInput.Name, SealDays.DayOf(m.StartUtc), packageFolder, dayProofs, ct);
                // Backslashes are normalised so that the manifest paths are always forward-slash,
                // whatever separator the stored path used.
                var relative = m.Path.Replace('\\', '/');
                var source = Path.Combine(recordings, m.Path);
                var destination = Path.Combine(packageFolder, Folder, relative.Replace('/', Path.DirectorySeparatorChar));

                // O comprovante do dia e o arquivo no disco têm de existir — sem eles, o pacote não
                // se arma como verificável.
                if (dayProof is null || !File.Exists(source))
                { entries.Clear(); break; }

                // Several items can cover the same recorded minute; the file is copied only once
                // and the existing copy is reused.
                if (!File.Exists(destination))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    File.Copy(source, destination);
                }
                entries.Add(new ProofItemMinute(relative, "lacre/" + relative, dayProof));
            }
            // Reached both when a minute's day proof or source file is missing (the loop clears
            // the list and breaks) and when no entry was added; in either case the item gets no
            // number and counts as skipped.
            if (entries.Count == 0) { skipped++; continue; }

            // O QR aponta para a página da verificação com o número do item.
            var number = items.Count + 1;
            string? qr = null;
            // Without a public URL, the item still goes into the manifest, but no QR is written
            // and Qr stays null.
            if (publicUrl is not null)
            {
                // The "0000" format gives four-digit zero-padded names, e.g. item 7 becomes
                // "lacre/qr-0007.png"; past 9999 the name simply grows wider.
                qr = $"{Folder}/qr-{number:0000}.png";
                var qrData = OfficialUrl(publicUrl, number);
                await File.WriteAllBytesAsync(Path.Combine(packageFolder, Folder, $"qr-{number:0000}.png"),
                    PngByteQRCodeHelper.GetQRCode(qrData, QRCodeGenerator.ECCLevel.M, 4, true), ct);
            }
            // Status sempre no vocabulário dos relatórios.
            var status = ReportService.StatusInfo.FirstOrDefault(s => s.Status == item.Result.Status).Label
                ?? item.Result.Status.ToString();
            items.Add(new ProofItem(number, item.AudioInput.Name, item.Spot?.Name ?? "", item.Spot?.Code ?? "",
                item.Spot?.Advertiser ?? "", item.Spot?.IsLiveRead ?? false ? "testemunhal" : "gravado", status,
                item.Result.DetectedUtc!.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss", PtBr), clipUrl, entries,
                item.Result.DetectedUtc!.Value.Ticks.ToString(), start.Ticks.ToString(), end.Ticks.ToString()));
            numbers[item.Id] = (number, qr);
        }

        // The manifest, the page and the access file are written only when at least one item was
        // proven; an empty batch leaves the lacre folder without them.
        if (items.Count > 0)
        {
            await File.WriteAllTextAsync(Path.Combine(packageFolder, Folder, "itens.json"),
                JsonSerializer.Serialize(items, Json), ct);
            await File.WriteAllTextAsync(Path.Combine(packageFolder, Page), LoadPage(), ct);
            await File.WriteAllTextAsync(Path.Combine(packageFolder, Folder, CorsFile), Cors, ct);
        }
        if (skipped > 0)
            log.LogInformation("Verificação pública: {Skipped} veiculação(ões) sem minutos lacrados disponíveis", skipped);
        return new Result(numbers, waiting, skipped);
    }

    private async Task<string?> DayProofAsync(int inputId, string inputName, DateOnly day, string packageFolder,
                                              Dictionary<(int, DateOnly), string?> cache, CancellationToken ct)
    {
        // A null result is cached too, so a day whose proof could not be built is not requested
        // again for later minutes of the same input and day.
        if (cache.TryGetValue((inputId, day), out var done)) return done;
        var proof = await proofs.BuildDayAsync(inputId, inputName, day, ct);
        string? relative = null;
        if (proof is not null)
        {
            relative = $"{Folder}/{proof.Folder}_{proof.Day}.json";
            var path = Path.Combine(packageFolder, Folder, $"{proof.Folder}_{proof.Day}.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(proof, Json), ct);
        }
        cache[(inputId, day)] = relative;
        return relative;
    }

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// O endereço que o QR aponta: a página oficial, com o endereço do relatório (codificado) em
    /// &quot;relatorio&quot; e o nº do item em &quot;item&quot;.
    /// </summary>
    public static string OfficialUrl(string publicUrl, int number)
        => $"{OfficialPage}?relatorio={Uri.EscapeDataString(publicUrl.TrimEnd('/') + "/")}&item={number}";

    /// <summary>Conteúdo embutido da página de verificação.</summary>
    public static string LoadPage()
    {
        // The resource name depends on the default namespace and the file name; if either is
        // renamed, this throws.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("JaltaBex.Reporting.verificar.html")
                           ?? throw new InvalidOperationException("Página de verificação não embutida.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Números (o do item e o caminho do QR), itens à espera do dia (a prova ainda se fecha) e os
    /// que não puderam ser provados.
    /// </summary>
    public sealed record Result(IReadOnlyDictionary<long, (int Number, string? Qr)> Items, IReadOnlySet<long> Waiting, int Skipped);
}
