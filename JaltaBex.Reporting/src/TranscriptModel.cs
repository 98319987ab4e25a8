namespace JaltaBex.Reporting;

/// <summary>One minute of transcription joined with the spots that aired within it.</summary>
public sealed record TranscriptLine(DateTime MinuteLocal, string? Text, IReadOnlyList<string> Spots);

public sealed record TranscriptDay(DateOnly Day, IReadOnlyList<TranscriptLine> Lines);

public sealed record TranscriptSection(int InputId, string InputName, IReadOnlyList<TranscriptDay> Days);

public sealed record TranscriptReport(TranscriptReportRequest Request, IReadOnlyList<TranscriptSection> Sections, DateTime GeneratedLocal)
{
    /// <summary>
    /// Counts transcript minutes across every section and day; spots and text wrapping do not add
    /// to this total.
    /// </summary>
    public int Lines => Sections.Sum(s => s.Days.Sum(d => d.Lines.Count));

    /// <summary>Rough page estimate (~38 body lines per page).</summary>
    public int EstimatedPages => Sections.Sum(s => s.Days.Sum(d =>
        Math.Max(1, (int)Math.Ceiling(d.Lines.Sum(l => 1 + (l.Text?.Length ?? 0) / 110 + l.Spots.Count) / 38.0))));
}
