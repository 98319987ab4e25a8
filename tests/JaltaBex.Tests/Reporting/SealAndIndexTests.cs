/*
 * Checks two publishing outputs. The first is the HTML index that ReportIndex renders from a list
 * of folder names. The second is the seal package built from audited items over recorded minutes,
 * whose hashes are chained. The second half writes two minute files, stores their SHA-256 and
 * chain values in Segment rows, audits two airings and builds the package. Only the airing covered
 * by sealed minutes is expected to get copied minute files, a proof per minute and a QR image, and
 * zbarimg must decode that image back to the official URL.
 */
using System.Text.Json;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Core.Integrity;
using JaltaBex.Data;
using JaltaBex.Reporting;
using JaltaBex.Tests.Support;
using Xunit;

namespace JaltaBex.Tests.Reporting;

public class SealAndIndexTests
{
    /// <summary>
    /// Fixed local day shared by the segments, the audited airings and the result filter, so all
    /// the seeded times fall on the same date.
    /// </summary>
    static readonly DateOnly Day = new(2026, 3, 10);

    [Fact]
    public async Task Index_page_lists_published_reports_and_seal_package_holds_files_proofs_and_qr()
    {
        // Two names have the report-folder shape and "fotos" does not; the expected "2
        // relatório(s)" and the absence of "fotos" show that other folders are left out.
        var html = await ReportIndex.RenderAsync(
            ["auditoria_20260310_20260311-060000", "auditoria_20260301-20260307_Padaria_Sol_20260308-101500", "fotos"],
            new DateTime(2026, 3, 11, 6, 5, 0), 30);
        // The link is relative, so it resolves against the folder that holds the index page.
        Assert.Contains("href=\"auditoria_20260310_20260311-060000/index.html\"", html);
        Assert.Contains("Relatório do dia", html);
        // The second folder name holds a date range and an advertiser. The page is expected to
        // show the range as a day/month period and the advertiser with its underscores turned into
        // spaces.
        Assert.Contains("Período 01/03 a 07/03/2026", html);
        Assert.Contains("Padaria Sol", html);
        Assert.Contains("2 relatório(s)", html);
        Assert.DoesNotContain("fotos", html);

        await using var t = await ReportingSetup.CreateAsync();
        var input = await t.AddInputAsync("Rádio Centro");
        var spot = await t.AddSpotAsync(input.Id, "PADARIA");
        // Minute files go under the configured recordings root, so the package builder can find
        // them through the relative paths the Segment rows store.
        var root = (await t.Get<SettingsService>().GetAsync()).RecordingsRoot;
        // Dois minutos gravados e lacrados às 8h (o trecho do spot, 8:00:58 ± 5 s, pega os dois); o das 9h não tem minuto lacrado.
        var previous = Seal.Genesis;
        await using (var db = t.NewContext())
        {
            // Minute m starts at 8:m, so the loop makes 8:00–8:01 and 8:01–8:02. The first byte
            // differs (0, 1), so the two hashes differ.
            for (var m = 0; m < 2; m++)
            {
                var start = Day.ToDateTime(new TimeOnly(8, m));
                var relative = RecordingPaths.SegmentRelativePath(input.FolderName, start);
                var file = Path.Combine(root, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                await File.WriteAllBytesAsync(file, [(byte)m, 1, 2, 3]);
                var sha = Seal.FileSha256(file);
                // Each chain value comes from the previous one plus the input, the UTC bounds, the
                // relative path and the file hash, starting at Seal.Genesis. The second minute's
                // value therefore depends on the first.
                previous = Seal.Chain(previous, input.Id, start.ToUniversalTime(), start.AddMinutes(1).ToUniversalTime(), relative, sha);
                db.Segments.Add(new Segment
                {
                    AudioInputId = input.Id, StartUtc = start.ToUniversalTime(), EndUtc = start.AddMinutes(1).ToUniversalTime(),
                    RelativePath = relative, Status = SegmentStatus.Available, Sha256 = sha, ChainHash = previous,
                });
            }
            await db.SaveChangesAsync();
        }
        // 8:00:50 plus an offset of 8 s gives a detection at 8:00:58. The ±5 s excerpt,
        // 8:00:53–8:01:03, crosses 8:01, so it needs both sealed minutes.
        await t.AddAuditedAsync(input, spot, Day.ToDateTime(new TimeOnly(8, 0, 50)), AuditStatus.Aired, offset: 8);
        // No Segment row covers 9:00, so this airing is the one expected in Skipped.
        await t.AddAuditedAsync(input, spot, Day.ToDateTime(new TimeOnly(9, 0)), AuditStatus.Aired, offset: 0);
        // The checks below treat items[0] as the 8:00:50 airing, the one with sealed minutes.
        var items = await t.Get<ScheduleService>().GetResultsAsync(ResultFilter.ForLocalDays(Day, Day));

        var package = Path.Combine(t.Folder, "pacote");
        const string publicUrl = "https://exemplo.example/relatorios/auditoria_20260310_20260311-060000";
        // Each item is paired with the path its excerpt has inside the package. The time argument
        // is one hour after the next day's midnight, as SealDays computes it.
        var result = await t.Get<SealPackageBuilder>().BuildAsync(
            items.Select(i => (i, $"audio/{i.Id}.mp3")).ToList(), package, publicUrl,
            SealDays.LocalMidnightUtc(Day.AddDays(1)).AddHours(1), CancellationToken.None);

        // Items maps an item id to its sequence number and QR path; the first proven item is
        // number 1 with qr-0001.png.
        Assert.Equal((1, "lacre/qr-0001.png"), result.Items[items[0].Id]);
        Assert.Equal(1, result.Skipped);
        // itens.json holds one entry per proven item, so the skipped 9:00 airing adds nothing to
        // it.
        using var manifest = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(package, "lacre", "itens.json")));
        var proven = Assert.Single(manifest.RootElement.EnumerateArray());
        Assert.Equal($"audio/{items[0].Id}.mp3", proven.GetProperty("trecho").GetString());
        // Each minute entry names the copy inside the package (arquivo), the relative path under
        // the recordings root (caminho) and the proof file (prova).
        var minutes = proven.GetProperty("minutos").EnumerateArray().ToList();
        Assert.Equal(2, minutes.Count);
        foreach (var m in minutes)
        {
            // O minuto copiado é o arquivo gravado, e a prova do dia lista o SHA-256 dele.
            var copy = Path.Combine(package, m.GetProperty("arquivo").GetString()!);
            Assert.Equal(await File.ReadAllBytesAsync(Path.Combine(root, m.GetProperty("caminho").GetString()!)), await File.ReadAllBytesAsync(copy));
            Assert.Contains(Seal.FileSha256(copy), await File.ReadAllTextAsync(Path.Combine(package, m.GetProperty("prova").GetString()!)));
        }
        // The package must also hold the page named by Page and, under lacre, the file named by
        // CorsFile.
        Assert.True(File.Exists(Path.Combine(package, SealPackageBuilder.Page)));
        Assert.True(File.Exists(Path.Combine(package, "lacre", SealPackageBuilder.CorsFile)));
        // O QR leva à página oficial com o endereço do relatório e o número do item.
        Assert.Equal(SealPackageBuilder.OfficialUrl(publicUrl, 1),
            ReportingSetup.Run("zbarimg", "--raw", "-q", Path.Combine(package, "lacre", "qr-0001.png")).Trim());
    }
}
