/*
 * Seeds three transcript phrases for one input, two at 14:37 on 10 March and one a day later, plus
 * an aired spot detected at 14:37:10. It then loads and renders the transcript report for that
 * day. The PDF text must join the two phrases of the minute after a 14:37 heading, name the spot
 * with its detection time and show the weekday date heading. It must also leave out the next day's
 * phrase.
 */
using JaltaBex.Core.Entities;
using JaltaBex.Reporting;
using JaltaBex.Tests.Support;
using Xunit;

namespace JaltaBex.Tests.Reporting;

public class TranscriptReportTests
{
    static readonly DateOnly Day = new(2026, 3, 10);

    [Fact]
    public async Task Transcript_pdf_holds_the_phrases_of_the_period_with_the_spots_of_each_minute()
    {
        ReportingSetup.InstallFonts();
        await using var t = await ReportingSetup.CreateAsync();
        var input = await t.AddInputAsync("Rádio Centro");
        var spot = await t.AddSpotAsync(input.Id, "PADARIA");
        var at = Day.ToDateTime(new TimeOnly(14, 37, 10));
        await using (var db = t.NewContext())
        {
            db.TranscriptSegments.AddRange(
                new TranscriptSegment { AudioInputId = input.Id, StartUtc = at.ToUniversalTime(), EndUtc = at.AddSeconds(20).ToUniversalTime(), Text = "Bom dia, ouvintes." },
                new TranscriptSegment { AudioInputId = input.Id, StartUtc = at.AddSeconds(30).ToUniversalTime(), EndUtc = at.AddSeconds(45).ToUniversalTime(), Text = "Agora as notícias." },
                // Fora do período pedido: não entra.
                new TranscriptSegment { AudioInputId = input.Id, StartUtc = at.AddDays(1).ToUniversalTime(), EndUtc = at.AddDays(1).AddSeconds(5).ToUniversalTime(), Text = "Amanhã." });
            await db.SaveChangesAsync();
        }
        // Scheduled 4 s early with an offset of 4, so the detection lands exactly on 14:37:10, the
        // time the spot line expects.
        await t.AddAuditedAsync(input, spot, at.AddSeconds(-4), AuditStatus.Aired, offset: 4);

        var report = await t.Get<TranscriptReportService>().LoadAsync(new TranscriptReportRequest(Day, Day, input.Id));
        // The file name comes from DefaultFileName, given the request and the input name.
        var pdf = Path.Combine(t.Folder, TranscriptReportService.DefaultFileName(report.Request, input.Name));
        TranscriptPdfRenderer.Render(report, pdf);
        var text = ReportingSetup.PdfText(pdf);

        Assert.Matches(@"14:37\s+Bom dia, ouvintes\. Agora as notícias\.", text);
        Assert.Contains("Spot «Spot PADARIA» (Anunciante) veiculado às 14:37:10", text);
        Assert.Contains("Terça-feira, 10/03/2026", text);
        Assert.DoesNotContain("Amanhã", text);
    }
}
