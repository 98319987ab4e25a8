/*
 * Builds a spot report for one input and day with three audited airings of different statuses,
 * renders it to PDF and reads the text back. The text must show the per-status totals and the row
 * layout, and pdfimages must list a single embedded thumbnail. A report for the next day, which
 * has no audits, must print the empty-period message. A range from Day to 93 days later must be
 * rejected.
 */
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Reporting;
using JaltaBex.Tests.Support;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace JaltaBex.Tests.Reporting;

public class SpotReportTests
{
    static readonly DateOnly Day = new(2026, 3, 10);

    [Fact]
    public async Task Spot_report_pdf_holds_counts_per_status_and_rows_and_an_empty_period_says_so()
    {
        ReportingSetup.InstallFonts();
        await using var t = await ReportingSetup.CreateAsync();
        var input = await t.AddInputAsync("Rádio Centro");
        var spot = await t.AddSpotAsync(input.Id, "PADARIA");
        await t.AddAuditedAsync(input, spot, Day.ToDateTime(new TimeOnly(8, 0)), AuditStatus.Aired, offset: 4);
        // 9:00:00 minus 95 s gives a detection at 08:58:25, which the row check expects with a
        // minus sign and the off-schedule label.
        await t.AddAuditedAsync(input, spot, Day.ToDateTime(new TimeOnly(9, 0)), AuditStatus.OffSchedule, offset: -95);
        await t.AddAuditedAsync(input, spot, Day.ToDateTime(new TimeOnly(10, 0)), AuditStatus.NotAired, message: "Não achado na janela");
        // A miniatura gravada no minuto da veiculação das 8h entra no PDF, abaixo da linha.
        var thumb = Path.Combine(t.Folder, "gravacoes", RecordingPaths.ThumbnailRelativePath(input.FolderName, Day.ToDateTime(new TimeOnly(8, 0, 5))));
        // A blank 32×18 JPEG is saved at the thumbnail path for 8:00:05, in the same minute as the
        // 8:00:04 detection.
        Directory.CreateDirectory(Path.GetDirectoryName(thumb)!);
        using (var image = new Image<Rgba32>(32, 18)) await image.SaveAsJpegAsync(thumb);
        var service = t.Get<SpotReportService>();

        var report = await service.LoadAsync(new SpotReportRequest(Day, Day, input.Id));
        var pdf = Path.Combine(t.Folder, "spots.pdf");
        SpotReportPdfRenderer.Render(report, pdf);
        var text = ReportingSetup.PdfText(pdf);

        Assert.Contains("Total: 3", text);
        Assert.Contains("Veiculados: 1", text);
        Assert.Contains("Irregulares: 1", text);
        Assert.Contains("Não veiculados: 1", text);
        Assert.Contains("Entrada: Rádio Centro", text);
        // Row columns: scheduled time, detected time, signed offset in seconds, status label.
        Assert.Matches(@"08:00:00\s+08:00:04\s+\+4 s\s+Veiculado", text);
        Assert.Matches(@"09:00:00\s+08:58:25\s+−95 s\s+Fora do horário", text);
        Assert.Matches(@"10:00:00\s+—\s+—\s+Não veiculado\s+—\s+Não achado na janela", text);
        // pdfimages -list: duas linhas de cabeçalho e uma por imagem.
        Assert.Single(ReportingSetup.Run("pdfimages", "-list", pdf).Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(2));

        // No input filter, and a day with no audited items.
        var empty = await service.LoadAsync(new SpotReportRequest(Day.AddDays(1), Day.AddDays(1)));
        SpotReportPdfRenderer.Render(empty, pdf);
        Assert.Contains("Nenhum item auditado neste período com os filtros escolhidos.", ReportingSetup.PdfText(pdf));
        // Day through Day+93 spans 94 days; LoadAsync is expected to throw ArgumentException,
        // awaited synchronously here.
        Assert.Throws<ArgumentException>(() => service.LoadAsync(new SpotReportRequest(Day, Day.AddDays(93))).GetAwaiter().GetResult());
    }
}
