/*
 * Renders a transcript report as an A4 portrait PDF with MigraDoc. The styles are defined once on
 * the document. Each day of each input then gets its own document section, and NewSection gives
 * every section its own header and footer. Within a day, lines fall under hour headings, and spots
 * aired in a minute are shaded paragraphs beneath that minute's text. Progress goes from 0 to 0.8
 * across the days, reaches 0.95 after layout and 1 after saving. Cancellation is checked before
 * each day and before rendering.
 */
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.Rendering;

namespace JaltaBex.Reporting;

/// <summary>
/// Desenha a transcrição em PDF, dia a dia, com os spots no minuto em que cada um
/// foi ao ar — a mesma conferência da tela.
/// </summary>
/// <remarks>MigraDoc, como nos outros relatórios: cabeçalho e rodapé repetidos,
/// paginação e retrato nativos.</remarks>
public static class TranscriptPdfRenderer
{
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    private const string Font = "Segoe UI";
    private static readonly Color Accent = new(18, 138, 62);    // --accent do app
    private static readonly Color Muted = new(107, 112, 122);
    private static readonly Color SpotBack = new(230, 245, 236);

    /// <summary>
    /// Runs before Render is first used, so the font resolver is in place before MigraDoc needs the
    /// font.
    /// </summary>
    static TranscriptPdfRenderer() => WindowsFontResolver.Install();

    public static void Render(TranscriptReport report, string path,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var doc = new Document();
        doc.Info.Title = "Transcrição do áudio";
        doc.Info.Author = "Auditor de Mídia · Calrevik Digital";
        // Must run before any paragraph is added, because paragraphs refer to the styles by name.
        DefineStyles(doc);

        var period = report.Request.Describe(PtBr);
        // The floor of 1 keeps the progress division defined; for example, 10 days report 0.4 once
        // the fifth day is done.
        var totalDays = Math.Max(1, report.Sections.Sum(s => s.Days.Count));
        var done = 0;

        // An empty report still gets one section with its header, footer and an explanatory note,
        // so the PDF has a page.
        if (report.Sections.Count == 0)
        {
            var empty = NewSection(doc, "Transcrição do áudio", period, report.GeneratedLocal);
            empty.AddParagraph("Nenhuma transcrição neste período. A transcrição contínua precisa " +
                               "estar ligada para a entrada (Configurações → Transcrição), e os textos " +
                               "seguem a retenção das gravações.", "Note");
        }

        foreach (var section in report.Sections)
        foreach (var day in section.Days)
        {
            ct.ThrowIfCancellationRequested();

            // Um dia por seção: o cabeçalho e o rodapé acompanham o dia inteiro.
            var s = NewSection(doc, section.InputName, period, report.GeneratedLocal);

            var weekday = day.Day.ToString("dddd", PtBr);
            // pt-BR weekday names are lowercase, so the first letter is raised, for example
            // "segunda-feira" becomes "Segunda-feira, " plus the date.
            var heading = char.ToUpper(weekday[0], PtBr) + weekday[1..] + ", " + day.Day.ToString("dd/MM/yyyy", PtBr);
            var dayParagraph = s.AddParagraph(heading, "Day");
            dayParagraph.Format.KeepWithNext = true;

            s.AddParagraph(section.InputName, "Input");

            // The -1 start guarantees that the first line emits an hour heading. After that a
            // heading appears whenever the hour changes from the previous line.
            var hour = -1;
            foreach (var line in day.Lines)
            {
                if (line.MinuteLocal.Hour != hour)
                {
                    hour = line.MinuteLocal.Hour;
                    s.AddParagraph($"{hour:00}h", "Hour").Format.KeepWithNext = true;
                }

                // The time is bold, and a tab moves the text to the 1.4 cm stop of the Line
                // style's hanging indent.
                if (line.Text is { Length: > 0 })
                {
                    var p = s.AddParagraph("", "Line");
                    p.AddFormattedText(line.MinuteLocal.ToString("HH:mm", PtBr), TextFormat.Bold);
                    p.AddTab();
                    p.AddText(line.Text);
                }
                // A spot paragraph prints the minute itself only when the minute has no text, so
                // the time is not repeated under a text line.
                foreach (var name in line.Spots)
                {
                    var q = s.AddParagraph("", "Spot");
                    if (line.Text is not { Length: > 0 })
                        q.AddFormattedText(line.MinuteLocal.ToString("HH:mm", PtBr), TextFormat.Bold);
                    q.AddTab();
                    q.AddFormattedText("● " + name, TextFormat.Bold);
                }
            }

            progress?.Report(0.8 * (++done) / totalDays);
        }

        ct.ThrowIfCancellationRequested();
        // The true argument asks for Unicode text, which accented Portuguese and the "●" marker
        // need.
        var renderer = new PdfDocumentRenderer(true) { Document = doc };
        renderer.RenderDocument();
        progress?.Report(0.95);
        // Resolving to a full path first means a bare file name yields the current folder rather
        // than an empty directory name.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        renderer.PdfDocument.Save(path);
        progress?.Report(1);
    }

    /// <summary>
    /// Page setup and the header are repeated for every section. The header holds the title, input
    /// and period, plus the generation time pushed to the right by the Header tab stop. The footer
    /// shows "Página X de Y" through page fields.
    /// </summary>
    private static MigraDocCore.DocumentObjectModel.Section NewSection(Document doc,
        string inputName, string period, DateTime generated)
    {
        var s = doc.AddSection();
        var setup = s.PageSetup;
        setup.PageFormat = PageFormat.A4;
        setup.Orientation = Orientation.Portrait;
        setup.TopMargin = Unit.FromCentimeter(2.4);
        setup.BottomMargin = Unit.FromCentimeter(2.0);
        setup.LeftMargin = Unit.FromCentimeter(2.0);
        setup.RightMargin = Unit.FromCentimeter(2.0);
        setup.HeaderDistance = Unit.FromCentimeter(1.0);
        setup.FooterDistance = Unit.FromCentimeter(1.0);

        var header = s.Headers.Primary.AddParagraph();
        header.Style = "Header";
        header.AddFormattedText("Transcrição do áudio", TextFormat.Bold);
        header.AddText("  ·  " + inputName + "  ·  " + period);
        header.AddTab();
        header.AddText("Gerado em " + generated.ToString("dd/MM/yyyy HH:mm", PtBr));

        var footer = s.Footers.Primary.AddParagraph();
        footer.Style = "Footer";
        footer.AddText("Auditor de Mídia · Calrevik Digital");
        footer.AddTab();
        footer.AddText("Página ");
        footer.AddPageField();
        footer.AddText(" de ");
        footer.AddNumPagesField();
        return s;
    }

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
        // 17 cm is the A4 width of 21 cm minus the two 2 cm margins, so right-aligned text ends at
        // the right margin.
        header.ParagraphFormat.TabStops.AddTabStop(Unit.FromCentimeter(17), TabAlignment.Right);

        // Inherits the Header font and color, then swaps the bottom rule for a top rule.
        var footer = doc.Styles.AddStyle("Footer", "Header");
        footer.ParagraphFormat.Borders.Bottom.Width = 0;
        footer.ParagraphFormat.Borders.Top.Width = 0.5;
        footer.ParagraphFormat.Borders.Top.Color = Muted;

        var day = doc.Styles.AddStyle("Day", "Normal");
        day.Font.Size = 15;
        day.Font.Bold = true;
        day.ParagraphFormat.SpaceAfter = 1;

        var input = doc.Styles.AddStyle("Input", "Normal");
        input.Font.Size = 10;
        input.Font.Color = Muted;
        input.ParagraphFormat.SpaceAfter = 8;

        // Os cabeçalhos de hora marcam a linha do tempo — em verde e com um filete.
        var hour = doc.Styles.AddStyle("Hour", "Normal");
        hour.Font.Size = 9;
        hour.Font.Bold = true;
        hour.Font.Color = Accent;
        hour.ParagraphFormat.SpaceBefore = 8;
        hour.ParagraphFormat.SpaceAfter = 2;
        hour.ParagraphFormat.Borders.Bottom.Width = 0.5;
        hour.ParagraphFormat.Borders.Bottom.Color = Accent;

        // Os spots entram com fundo, para se distinguir do que foi falado numa leitura rápida.
        var line = doc.Styles.AddStyle("Line", "Normal");
        // The negative first-line indent and the tab stop at the same 1.4 cm form a hanging
        // indent, so wrapped text lines up after the time.
        line.ParagraphFormat.LeftIndent = Unit.FromCentimeter(1.4);
        line.ParagraphFormat.FirstLineIndent = Unit.FromCentimeter(-1.4);
        line.ParagraphFormat.TabStops.AddTabStop(Unit.FromCentimeter(1.4));
        line.ParagraphFormat.SpaceAfter = 3;

        // Inherits Line's indent and tab stop, so spot names align with the transcript text.
        var spot = doc.Styles.AddStyle("Spot", "Line");
        spot.Font.Size = 9;
        spot.Font.Color = Accent;
        spot.ParagraphFormat.Shading.Color = SpotBack;
        spot.ParagraphFormat.SpaceBefore = 1;

        var note = doc.Styles.AddStyle("Note", "Normal");
        note.Font.Color = Muted;
        note.ParagraphFormat.SpaceBefore = 12;
    }
}
