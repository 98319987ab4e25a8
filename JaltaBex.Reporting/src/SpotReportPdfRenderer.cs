/*
 * Builds the per-spot audit report as a PDF with MigraDoc and saves it to the given path. Render
 * defines the named styles, sets up one A4 section with a header and footer that repeat on every
 * page, and writes the title, the filter line and either the empty notice or the overall totals.
 * For each report section it adds a spot title block and a table with one row per scheduled
 * airing, plus optional full-width rows for the spoken text and the thumbnail. Progress climbs to
 * 0.8 across the sections, then reaches 0.95 after rendering and 1 after saving.
 */
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Utils;
using SixLabors.ImageSharp.PixelFormats;

namespace JaltaBex.Reporting;

/// <summary>
/// Desenha o relatório "Auditoria por spot" em PDF: o resumo do período (contagem por situação) e,
/// spot a spot, uma linha por veiculação prevista — o mesmo conteúdo de <see cref="SpotReport"/>.
/// </summary>
/// <remarks>MigraDoc, como o relatório da transcrição: cabeçalho e rodapé repetidos, paginação nativa.</remarks>
public static class SpotReportPdfRenderer
{
    /// <summary>
    /// Every date and percentage is formatted with pt-BR, so dates read dd/MM/yyyy and the
    /// compliance percentage follows the Brazilian pattern.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    private const string Font = "Segoe UI";
    private static readonly Color Accent = new(18, 138, 62);
    private static readonly Color Muted = new(107, 112, 122);
    private static readonly Color HeadBack = new(230, 245, 236);

    /// <summary>Mensagem do relatório sem nenhum item (a mesma da tela).</summary>
    public const string EmptyMessage = "Nenhum item auditado neste período com os filtros escolhidos.";

    /// <summary>
    /// Runs once, before the first Render. The ??= keeps any image source that another part of the
    /// program has already installed.
    /// </summary>
    static SpotReportPdfRenderer()
    {
        WindowsFontResolver.Install();
        // As miniaturas (JPEG) são lidas pelo ImageSharp, o leitor de imagens do PdfSharpCore.
        ImageSource.ImageSourceImpl ??= new ImageSharpImageSource<Rgba32>();
    }

    public static void Render(SpotReport report, string path,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var doc = new Document();
        doc.Info.Title = "Auditoria por spot";
        doc.Info.Author = "Auditor de Mídia · Calrevik Digital";
        DefineStyles(doc);

        // A single-day request shows one date; otherwise the text is "From a To". The result is
        // reused in the header and the title.
        var period = report.Request.From == report.Request.To
            ? report.Request.From.ToString("dd/MM/yyyy", PtBr)
            : report.Request.From.ToString("dd/MM/yyyy", PtBr) + " a " + report.Request.To.ToString("dd/MM/yyyy", PtBr);

        var s = doc.AddSection();
        var setup = s.PageSetup;
        setup.PageFormat = PageFormat.A4;
        setup.Orientation = Orientation.Portrait;
        setup.TopMargin = Unit.FromCentimeter(2.4);
        setup.BottomMargin = Unit.FromCentimeter(2.0);
        setup.LeftMargin = Unit.FromCentimeter(2.0);
        setup.RightMargin = Unit.FromCentimeter(2.0);
        // The header and footer sit 1 cm from the page edge, inside the 2.4 cm top and 2.0 cm
        // bottom margins, so they never overlap the body text.
        setup.HeaderDistance = Unit.FromCentimeter(1.0);
        setup.FooterDistance = Unit.FromCentimeter(1.0);

        // The tab jumps to the right-aligned 17 cm stop defined in the Header style, which pushes
        // the generation time to the right edge.
        var header = s.Headers.Primary.AddParagraph();
        header.Style = "Header";
        header.AddFormattedText("Auditoria por spot", TextFormat.Bold);
        header.AddText("  ·  " + period);
        header.AddTab();
        header.AddText("Gerado em " + report.GeneratedLocal.ToString("dd/MM/yyyy HH:mm", PtBr));

        // The Footer style derives from Header, so it inherits the same right tab stop and places
        // the page count at the right edge.
        var footer = s.Footers.Primary.AddParagraph();
        footer.Style = "Footer";
        footer.AddText("Auditor de Mídia · Calrevik Digital");
        footer.AddTab();
        footer.AddText("Página ");
        // The page and page-count fields are filled in at render time, giving text such as "Página
        // 3 de 7".
        footer.AddPageField();
        footer.AddText(" de ");
        footer.AddNumPagesField();

        s.AddParagraph("Auditoria por spot — " + period, "Title");
        // A null Filters value still adds an empty paragraph, which keeps the spacing under the
        // title the same.
        s.AddParagraph(report.Filters ?? "", "Input");

        // With no sections the loop below adds nothing, so the document holds only the header, the
        // title, the filter line and this notice.
        if (report.Sections.Count == 0)
        {
            s.AddParagraph(EmptyMessage, "Note");
        }
        else
        {
            s.AddParagraph(Totals(report.Totals), "Summary");
        }

        var done = 0;
        foreach (var section in report.Sections)
        {
            ct.ThrowIfCancellationRequested();

            // The code appears in parentheses only when it is non-empty. KeepWithNext on the
            // title, info and summary paragraphs keeps this block on the same page as the start of
            // the table.
            var title = s.AddParagraph(section.Name + (string.IsNullOrEmpty(section.Code) ? "" : " (" + section.Code + ")"), "Spot");
            title.Format.KeepWithNext = true;
            var about = new List<string>();
            if (!string.IsNullOrEmpty(section.Advertiser)) about.Add("Anunciante: " + section.Advertiser);
            if (!string.IsNullOrEmpty(section.InputName)) about.Add("Entrada: " + section.InputName);
            // The "0" format rounds to whole seconds, so 29.6 prints as "30 s".
            about.Add($"{section.DurationSeconds.ToString("0", PtBr)} s");
            if (section.LiveRead) about.Add("testemunhal");
            s.AddParagraph(string.Join("  ·  ", about), "Input").Format.KeepWithNext = true;
            s.AddParagraph(Totals(section.Totals), "Summary").Format.KeepWithNext = true;

            var table = s.AddTable();
            table.Style = "Row";
            table.Borders.Width = 0.25;
            table.Borders.Color = Muted;
            // The widths add up to 17.0 cm, the A4 width of 21 cm less both 2 cm margins. The six
            // columns must stay in step with the six titles and the six cells of each row, since
            // the cells are indexed 0 to 5.
            foreach (var cm in new[] { 2.0, 2.0, 1.6, 3.0, 1.8, 6.6 })
                table.AddColumn(Unit.FromCentimeter(cm));
            var head = table.AddRow();
            // HeadingFormat repeats this row at the top of every page the table runs onto.
            head.HeadingFormat = true;
            head.Format.Font.Bold = true;
            head.Shading.Color = HeadBack;
            string[] titles = ["Previsto", "Detectado", "Desvio", "Situação", "Cobertura", "Observação"];
            for (var c = 0; c < titles.Length; c++) head.Cells[c].AddParagraph(titles[c]);

            foreach (var r in section.Rows)
            {
                var row = table.AddRow();
                string[] cells = [r.Scheduled, r.Detected, r.Offset, r.Status, r.Coverage, r.Message];
                for (var c = 0; c < cells.Length; c++) row.Cells[c].AddParagraph(cells[c]);
                // No testemunhal, o que foi falado vai logo abaixo da linha, de ponta a ponta.
                if (r.Spoken is { Length: > 0 } spoken)
                {
                    var said = table.AddRow();
                    // MergeRight of 5 makes the first cell span all six columns, so the spoken
                    // text gets the full row width.
                    said.Cells[0].MergeRight = cells.Length - 1;
                    said.Cells[0].AddParagraph("Falado: " + spoken);
                }
                // A miniatura do minuto da veiculação, quando a gravação tem uma, também vai abaixo da linha.
                if (r.ThumbPath is { } thumb && File.Exists(thumb))
                {
                    // Because of the File.Exists check, a thumbnail that has gone missing skips
                    // this row instead of failing the render. The image is 3 cm wide, and its
                    // height follows from the locked aspect ratio.
                    var pic = table.AddRow();
                    pic.Cells[0].MergeRight = cells.Length - 1;
                    var image = pic.Cells[0].AddImage(ImageSource.FromFile(thumb));
                    image.Width = Unit.FromCentimeter(3);
                    image.LockAspectRatio = true;
                }
            }
            // Sections take the progress up to 0.8; with 4 sections it reports 0.2, 0.4, 0.6 and
            // 0.8. The count is never zero here, because the loop only runs when there are
            // sections.
            progress?.Report(0.8 * (++done) / report.Sections.Count);
        }

        // This is the last cancellation point; rendering and saving cannot be interrupted once
        // they start.
        ct.ThrowIfCancellationRequested();
        // Passing true selects Unicode text encoding, which covers the accented Portuguese labels.
        var renderer = new PdfDocumentRenderer(true) { Document = doc };
        renderer.RenderDocument();
        progress?.Report(0.95);
        // GetFullPath turns a bare file name into a full path, so GetDirectoryName has a folder to
        // create rather than an empty one.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        renderer.PdfDocument.Save(path);
        progress?.Report(1);
    }

    /// <summary>Contagem por situação e a % de cumprimento (sem os inconclusivos na base).</summary>
    private static string Totals(SpotReportTotals t) =>
        $"Total: {t.Total}  ·  Veiculados: {t.Aired}  ·  Irregulares: {t.Irregular}  ·  " +
        $"Não veiculados: {t.NotAired}  ·  Inconclusivos: {t.Inconclusive}  ·  " +
        $"Cumprimento: {(t.Compliance is { } c ? c.ToString("P0", PtBr) : "—")}";

    /// <summary>
    /// Render calls this before any paragraph uses a style by name. Every style derives from Normal
    /// or from Header, so changing Normal's font changes all of them.
    /// </summary>
    private static void DefineStyles(Document doc)
    {
        var normal = doc.Styles["Normal"]!;
        normal.Font.Name = Font;
        normal.Font.Size = 9.5;

        var header = doc.Styles.AddStyle("Header", "Normal");
        header.Font.Size = 8;
        header.Font.Color = Muted;
        header.ParagraphFormat.Borders.Bottom.Width = 0.5;
        header.ParagraphFormat.Borders.Bottom.Color = Muted;
        // 17 cm is the text width (21 − 2 − 2), which puts the tab at the right margin.
        header.ParagraphFormat.TabStops.AddTabStop(Unit.FromCentimeter(17), TabAlignment.Right);

        // Footer inherits Header's font, colour and tab stop. It removes the inherited bottom rule
        // and draws a top rule instead.
        var footer = doc.Styles.AddStyle("Footer", "Header");
        footer.ParagraphFormat.Borders.Bottom.Width = 0;
        footer.ParagraphFormat.Borders.Top.Width = 0.5;
        footer.ParagraphFormat.Borders.Top.Color = Muted;

        var title = doc.Styles.AddStyle("Title", "Normal");
        title.Font.Size = 15;
        title.Font.Bold = true;
        title.ParagraphFormat.SpaceAfter = 1;

        var input = doc.Styles.AddStyle("Input", "Normal");
        input.Font.Size = 9;
        input.Font.Color = Muted;
        input.ParagraphFormat.SpaceAfter = 4;

        var summary = doc.Styles.AddStyle("Summary", "Normal");
        summary.Font.Bold = true;
        summary.ParagraphFormat.SpaceAfter = 6;

        var spot = doc.Styles.AddStyle("Spot", "Normal");
        spot.Font.Size = 11;
        spot.Font.Bold = true;
        spot.Font.Color = Accent;
        spot.ParagraphFormat.SpaceBefore = 12;
        spot.ParagraphFormat.Borders.Bottom.Width = 0.5;
        spot.ParagraphFormat.Borders.Bottom.Color = Accent;

        var row = doc.Styles.AddStyle("Row", "Normal");
        row.Font.Size = 8.5;

        var note = doc.Styles.AddStyle("Note", "Normal");
        note.Font.Color = Muted;
        note.ParagraphFormat.SpaceBefore = 12;
    }
}
