using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using JaltaBex.Core.Entities;
using JaltaBex.Core.Integrity;
using JaltaBex.Data;
using Microsoft.EntityFrameworkCore;

namespace JaltaBex.App.Integrity;

/// <summary>
/// Escreve o lacre de um áudio exportado para análise: <c>&lt;exportado&gt;.lacre.json</c> ao lado do
/// arquivo, com o SHA-256 do arquivo como foi entregue, cada elo dos minutos que ele cobre e, por dia,
/// a raiz registrada, a âncora pública assinada (quando a raiz confere), o carimbo de tempo e a prova do dia.
/// </summary>
public sealed class ExportSeal(IDbContextFactory<AuditorDbContext> dbFactory, IntegrityAnchorService anchors,
    SealProofService proofs)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Caminho do lacre do exportado: o mesmo arquivo com a extensão trocada por <c>.lacre.json</c>.</summary>
    public static string PathFor(string exportedMp3) => Path.ChangeExtension(exportedMp3, ".lacre.json");

    /// <summary>Grava o lacre do exportado <paramref name="exportedMp3"/>. Se recebe <paramref name="exportedVideo"/>
    /// e ele existe, embute a seção <c>video</c> com o SHA-256 do vídeo e os elos dos seus minutos
    /// (<c>Seal.VideoChain</c>, "AMVID1"). Devolve
    /// (lacre, segmentos com elo, segmentos do intervalo, segmentos de vídeo com elo,
    ///  segmentos de vídeo do intervalo, dias carimbados, dias provados).</summary>
    public async Task<(string Path, int Sealed, int Segments, int VideoSealed, int VideoSegments, int Stamped, int Proofs)> WriteAsync(
        AudioInput input, DateTime startUtc, DateTime endUtc, string exportedMp3, CancellationToken ct = default,
        string? exportedVideo = null)
    {
        await using var ctx = await dbFactory.CreateDbContextAsync(ct);
        // The overlap test (start before the range end, end after the range start) keeps partial
        // minutes at both edges. Ordering by start and then by Id gives a stable order for the
        // chain even when two segments share a start time.
        var segs = await ctx.Segments.AsNoTracking()
            .Where(s => s.AudioInputId == input.Id && s.StartUtc < endUtc && s.EndUtc > startUtc)
            .OrderBy(s => s.StartUtc).ThenBy(s => s.Id).ToListAsync(ct);
        // Days use the local calendar date of each segment's start, so a segment that crosses
        // midnight is counted only under the day it began, and the anchor and proof lookups follow
        // that same local date.
        var days = segs.Select(s => DateOnly.FromDateTime(s.StartUtc.ToLocalTime())).Distinct().ToList();
        var anc = await ctx.IntegrityAnchors.AsNoTracking()
            .Where(a => days.Contains(a.Day)).ToListAsync(ct);
        // Hashing runs off the calling thread, and the hash is of the exported file as it now sits
        // on disk, so any later change to that file breaks the match with sha256.
        var sha = await Task.Run(() => Seal.FileSha256(exportedMp3), ct);
        object? video = null;
        var videoSegs = 0;
        var videoSealed = 0;
        // The video section is left out, not failed, when no path is given or the file is missing.
        // In that case video stays null and both video counts stay zero.
        if (exportedVideo is not null && File.Exists(exportedVideo))
        {
            var videoSha = await Task.Run(() => Seal.FileSha256(exportedVideo), ct);
            var vs = await ctx.VideoSegments.AsNoTracking()
                .Where(v => v.AudioInputId == input.Id && v.StartUtc < endUtc && v.EndUtc > startUtc)
                .OrderBy(v => v.StartUtc).ThenBy(v => v.Id).ToListAsync(ct);
            videoSegs = vs.Count;
            videoSealed = vs.Count(v => v.ChainHash is not null);
            video = new
            {
                relativePath = Path.GetFileName(exportedVideo), sha256 = videoSha,
                note = "Vídeo copiado dos minutos originais, sem recodificar: começa no quadro-chave anterior ao início (até ~2 s antes).",
                chain = vs.Select(v => new { relativePath = v.RelativePath.Replace('\\', '/'),
                    startUtc = v.StartUtc.ToString("O"), endUtc = v.EndUtc.ToString("O"), v.Sha256, v.ChainHash }),
                formula = "Cada minuto de vídeo: SHA-256 do arquivo original = sha256; elo = Seal.VideoChain(elo anterior, entrada, início, fim, caminho, sha256) (\"AMVID1\")."
            };
        }

        // Carimbos de tempo: só dias carimbados, em ordem; um TSR por dia + a raiz de confiança.
        var stamped = anc.Where(a => a.Timestamp is not null).OrderBy(a => a.Day).ToList();
        var baseName = Path.Combine(Path.GetDirectoryName(exportedMp3) ?? "",
            Path.GetFileNameWithoutExtension(exportedMp3));
        var tsrFiles = new Dictionary<DateOnly, string>();
        var roots = new Dictionary<string, string>();
        foreach (var a in stamped)
        {
            var tsrPath = $"{baseName}.carimbo-{a.Day:yyyy-MM-dd}.tsr";
            // Each stamped day gets its own .tsr file, decoded from the stored base64. A malformed
            // Timestamp value makes Convert.FromBase64String throw before the seal is written.
            await File.WriteAllBytesAsync(tsrPath, Convert.FromBase64String(a.Timestamp!), ct);
            tsrFiles[a.Day] = Path.GetFileName(tsrPath);
            var root = AnchorTimestamp.RootOf(a.Timestamp!);
            // Several days can be stamped under the same root certificate. Keying by thumbprint
            // writes each root once to the single PEM file that the note names as -CAfile.
            if (root is not null) roots.TryAdd(root.Thumbprint, root.ExportCertificatePem());
        }
        var pemPath = baseName + ".carimbo-raiz.pem";
        if (roots.Count > 0)   // uma raiz por thumbprint
            await File.WriteAllTextAsync(pemPath, string.Join("\n", roots.Values) + "\n", ct);

        // Prova de dia: para cada dia fechado, a prova gravada ao lado do lacre; o lacre carrega só o nome.
        var proofFiles = new Dictionary<DateOnly, string>();
        // Only closed days get a proof, checked against the current UTC time. A null result from
        // BuildDayAsync leaves that day's prova field null rather than stopping the export.
        foreach (var day in days.Order().Where(d => SealProofService.IsClosed(d, DateTime.UtcNow)))
        {
            var proof = await proofs.BuildDayAsync(input.Id, input.Name, day, ct);
            if (proof is null) continue;
            var proofPath = $"{baseName}.prova-{day:yyyy-MM-dd}.json";
            await File.WriteAllTextAsync(proofPath, JsonSerializer.Serialize(proof, Json), ct);
            proofFiles[day] = Path.GetFileName(proofPath);
        }

        // Âncora pública: consulta por dia+entrada; só entra quando a raiz publicada confere com a registrada.
        var publicAnchors = new Dictionary<DateOnly, IntegrityAnchorService.PublicAnchor>();
        // The public lookup runs only for anchors the server has confirmed receiving. A published
        // root that differs from the stored one is dropped, so publico stays null for that day.
        foreach (var a in anc.Where(a => a.ServerReceivedUtc is not null))
        {
            var pub = await anchors.PublicLookupAsync(a.Day, input.Id, ct);
            if (pub is not null && pub.Root == a.Root) publicAnchors[a.Day] = pub;
        }

        var lacre = new
        {
            app = "JaltaBex.Lacre.Exportacao.v4", file = Path.GetFileName(exportedMp3), sha256 = sha,
            publicId = anchors.PublicId, input = new { input.Id, input.Name, input.FolderName },
            startUtc = startUtc.ToString("O"), endUtc = endUtc.ToString("O"), sealedAtUtc = DateTime.UtcNow.ToString("O"),
            chain = segs.Select(s => new { relativePath = s.RelativePath.Replace('\\', '/'),
                startUtc = s.StartUtc.ToString("O"), endUtc = s.EndUtc.ToString("O"), s.Sha256, s.ChainHash }),
            anchors = anc.OrderBy(a => a.Day).Select(a =>
            {
                // Holder is stored as JSON text and parsed back into an element, so it is embedded
                // as nested JSON and not as an escaped string.
                var pub = publicAnchors.TryGetValue(a.Day, out var p)
                    ? new { mensagem = p.Message(anchors.PublicId, a.Day), p.Signature, p.Divergent,
                        holder = JsonSerializer.Deserialize<JsonElement>(p.Holder) } : null;
                // The timestamp block is null only when Timestamp is null. When it is present,
                // arquivo names the .tsr file written earlier for that same day.
                return new { day = a.Day.ToString("yyyy-MM-dd"), a.Root, serverReceived = a.ServerReceivedUtc,
                    publico = pub,
                    prova = proofFiles.GetValueOrDefault(a.Day),   // nome do arquivo ao lado do lacre ou null
                    timestamp = a.Timestamp is null ? null : new
                    {
                        protocolo = "RFC 3161", tsa = a.TimestampAuthority,
                        emitidoEm = a.TimestampUtc?.ToString("O"), arquivo = tsrFiles.GetValueOrDefault(a.Day),
                        derBase64 = a.Timestamp
                    }};
            }),
            note = "Cada minuto: SHA-256 do arquivo original = sha256; elo = Seal.Chain(elo anterior, entrada, início, fim, caminho, sha256). "
                 + "Cada dia: raiz registrada no servidor da Lumavia (lumavia.example/licenca/api/verificacao?id=<id>&dia=<dia>); "
                 + "a assinatura (ECDSA P-256/SHA-256, r||s em base64) é sobre o texto de verificacao.mensagem."
                 + (stamped.Count > 0 ? " Carimbo de tempo (independente da Lumavia): openssl ts -verify -digest <raiz> -in <arquivo do carimbo> -CAfile " + Path.GetFileName(pemPath) + ". O carimbo prova que a raiz do dia existia na hora dele (emitidoEm)." : "")
                 + (proofFiles.Count > 0 ? " Raiz do dia a partir dos originais: a prova do dia (campo prova da âncora) traz o elo anterior, os minutos da entrada e a linha das outras entradas; fórmulas AMSEG1/AMDIA1/AMDIA2 em docs/conferir-carimbo.md." : ""),
            video
        };
        // The seal is written last, after the stamp, PEM and proof files, so every file name it
        // refers to already exists when it appears.
        var sealPath = PathFor(exportedMp3);
        await File.WriteAllTextAsync(sealPath, JsonSerializer.Serialize(lacre, Json), ct);
        // Sealed counts only segments that carry a ChainHash, while Segments counts every
        // overlapping segment. For example, 60 overlapping minutes with 58 hashed give 58 and 60.
        return (sealPath, segs.Count(s => s.ChainHash is not null), segs.Count, videoSealed, videoSegs,
            stamped.Count, proofFiles.Count);
    }
}
