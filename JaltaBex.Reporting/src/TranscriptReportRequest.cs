/*
 * Describes a transcript report period. Start and EndExclusive give a half-open local interval,
 * taken from an explicit time slice when one is set and from whole days From through To otherwise.
 * Describe formats that interval for headers.
 */
using System.Globalization;

namespace JaltaBex.Reporting;

/// <summary>Parâmetros do relatório da transcrição: período, entrada, anunciante e fatia do dia.</summary>
public sealed record TranscriptReportRequest(
    DateOnly From,
    DateOnly To,
    int? InputId = null,
    string? Advertiser = null,
    DateTime? StartLocal = null,
    DateTime? EndLocalExclusive = null)
{
    /// <summary>Teto de dias por relatório.</summary>
    public const int MaxDays = 31;

    public DateTime Start => StartLocal ?? From.ToDateTime(TimeOnly.MinValue);
    /// <summary>
    /// Midnight of the day after To, so the whole of the last day is included.
    /// </summary>
    public DateTime EndExclusive => EndLocalExclusive ?? To.AddDays(1).ToDateTime(TimeOnly.MinValue);

    public string Describe(CultureInfo culture)
    {
        // The minute before the exclusive end is shown as the inclusive end, for example a slice
        // from 08:00 to 12:00 on one day prints "08:00 a 11:59".
        var last = EndExclusive.AddMinutes(-1);
        // When both ends fall at midnight, the text uses only the From and To dates.
        var wholeDay = Start.TimeOfDay == TimeSpan.Zero && EndExclusive.TimeOfDay == TimeSpan.Zero;
        if (wholeDay)
            return From == To
                ? From.ToString("dd/MM/yyyy", culture)
                : From.ToString("dd/MM/yyyy", culture) + " a " + To.ToString("dd/MM/yyyy", culture);
        return Start.Date == last.Date
            ? Start.ToString("dd/MM/yyyy HH:mm", culture) + " a " + last.ToString("HH:mm", culture)
            : Start.ToString("dd/MM/yyyy HH:mm", culture) + " a " + last.ToString("dd/MM/yyyy HH:mm", culture);
    }
}
