using System.Globalization;

namespace JaltaBex.Core.Entities;

/// <summary>
/// An open ("indeterminate") period of a spot: local dates, an optional daily window and an
/// optional minimum per day — the stored form of <see cref="OpenPeriod"/>. The recordings of the
/// period are scanned for the spot instead of checking booked times.
/// </summary>
public class OpenSchedule
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public int Id { get; set; }

    public int SpotId { get; set; }
    public Spot Spot { get; set; } = null!;

    // Both ends count, in local dates.
    public DateOnly FromDate { get; set; }
    public DateOnly ToDate { get; set; }

    /// <summary>
    /// Both set or both null. An end before the start runs across midnight.
    /// </summary>
    public TimeOnly? WindowStart { get; set; }
    public TimeOnly? WindowEnd { get; set; }

    public int? MinPerDay { get; set; }

    /// <summary>
    /// How far the scan of the recordings has got; null before it begins.
    /// </summary>
    public DateTime? ScannedUntilUtc { get; set; }

    // Last day whose minimum per day has been checked.
    public DateOnly? MinimumCheckedDay { get; set; }

    public bool HasWindow => WindowStart.HasValue && WindowEnd.HasValue;

    /// <summary>
    /// Where the period starts: the window start on the first day, or its local midnight.
    /// </summary>
    public DateTime StartUtc => LocalToUtc(FromDate, HasWindow ? WindowStart!.Value : TimeOnly.MinValue);

    /// <summary>
    /// Where the period ends: the window end on the last day (the next day for a window across
    /// midnight), or the local midnight after the last day.
    /// </summary>
    public DateTime EndUtc => HasWindow
        ? LocalToUtc(WindowEnd!.Value <= WindowStart!.Value ? ToDate.AddDays(1) : ToDate, WindowEnd.Value)
        : LocalToUtc(ToDate.AddDays(1), TimeOnly.MinValue);

    /// <summary>
    /// The period in plain Portuguese, for the spot's list of periods.
    /// </summary>
    public string Describe()
    {
        var text = FromDate == ToDate
            ? $"Em {FromDate.ToString("dd/MM/yyyy", PtBr)}"
            : $"De {FromDate.ToString("dd/MM/yyyy", PtBr)} a {ToDate.ToString("dd/MM/yyyy", PtBr)}";
        if (WindowStart is { } start && WindowEnd is { } end)
            text += $", das {start.ToString("HH:mm", PtBr)} às {end.ToString("HH:mm", PtBr)}";
        if (MinPerDay is { } n)
            text += $" · mínimo {n} por dia";
        return text;
    }

    // Follows the machine's time zone, as the rest of the program does for local days.
    private static DateTime LocalToUtc(DateOnly day, TimeOnly time) =>
        day.ToDateTime(time, DateTimeKind.Local).ToUniversalTime();
}
