/*
 * Data records for a report: per-name counts, days holding a title and a list of rows, and rows of
 * preformatted text with optional links and flags.
 */
using System.Collections.Generic;

namespace JaltaBex.Reporting;

record BreakdownModel(string Name, int Total, int Aired, int Irregular, int NotAired, int Inconclusive);

record DayModel(string Title, List<RowModel> Rows);

record RowModel(string Scheduled, string Detected, string Offset, string Input, string Spot,
    string Code, string Advertiser, string Status, string Css, string Coverage, string Message, string Transcript)
{
    public string? AudioUrl { get; init; }
    /// <summary>
    /// Unlike the init-only properties, these four can still be assigned after the row is
    /// constructed.
    /// </summary>
    public string? VerifyUrl { get; set; }
    public string? QrUrl { get; set; }
    public bool VerifyWaiting { get; set; }
    public string? ThumbUrl { get; set; }
    public bool LiveRead { get; init; }
    public bool Open { get; init; }
}
