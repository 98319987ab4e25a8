using System.Globalization;
using JaltaBex.Core.Entities;
namespace JaltaBex.Core;

/// <summary>Is the recorder on right now, and until when.</summary>
public readonly record struct RecordingStatus(bool IsActive, DateTime? NextChangeLocal);

/// <summary>
/// Pure schedule logic for an entry&#x27;s recorder: whether it is capturing audio
/// right now, and the intervals it records. No I/O. The clock is injected
/// (local time), never read from the system.
/// </summary>
public static class RecordingPlan
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// WeekDays bits follow DayOfWeek numbering: Sunday is bit 0 (1), Saturday bit 6 (64).
    /// </summary>
    public static WeekDays ToFlag(DayOfWeek day) => (WeekDays)(1 << (int)day);

    /// <summary>Convenience overload reading mode and windows off the entity.</summary>
    public static RecordingStatus Evaluate(AudioInput input, DateTime nowLocal) =>
        Evaluate(input.RecordingMode, input.RecordingSlots, nowLocal);

    /// <summary>
    /// Is the recorder active right now? In a scheduled mode, walks the merged
    /// intervals from yesterday onward: if <paramref name="nowLocal"/> falls inside
    /// one it is active until its end, otherwise inactive until the next start.
    /// </summary>
    public static RecordingStatus Evaluate(RecordingMode mode, IReadOnlyCollection<RecordingSlot> windows, DateTime nowLocal)
    {
        if (mode == RecordingMode.Always)
            return new RecordingStatus(true, null);

        // Starting a day early catches an overnight window from yesterday still running now; nine
        // days always reaches a next start for any weekly slot.
        foreach (var (start, end) in Intervals(windows, DateOnly.FromDateTime(nowLocal).AddDays(-1), 9))
        {
            // Intervals are sorted and merged, so the first one ending after now decides: before
            // its start means off until then.
            if (nowLocal < start) return new RecordingStatus(false, start);
            if (nowLocal < end)   return new RecordingStatus(true, end);
        }
        // Reached only when no window produces an interval (no slots, or slots with no days): off
        // with no known next change.
        return new RecordingStatus(false, null);
    }

    /// <summary>
    /// Concrete local intervals the windows produce from a start date
    /// through <paramref name="days"/> days, sorted, with overlapping or touching
    /// ones merged into one.
    /// </summary>
    public static IEnumerable<(DateTime Start, DateTime End)> Intervals(
        IReadOnlyCollection<RecordingSlot> windows,
        DateOnly fromDay,
        int days)
    {
        var raw = new List<(DateTime Start, DateTime End)>();
        // Each slot is expanded on every day its Days flags include; an overnight slot's interval
        // ends on the following day.
        for (var day = fromDay; day < fromDay.AddDays(days); day = day.AddDays(1))
        {
            foreach (var window in windows)
                if (window.Days.HasFlag(ToFlag(day.DayOfWeek)))
                {
                    var start = day.ToDateTime(window.Start);
                    raw.Add((start, start + Length(window)));
                }
        }

        (DateTime Start, DateTime End)? open = null;
        foreach (var next in raw.OrderBy(i => i.Start))
        {
            if (open is null) { open = next; continue; }
            // Touching intervals merge too, so 22:00–02:00 followed by 02:00–06:00 reports a
            // single change at 06:00 instead of a momentary stop.
            if (next.Start <= open.Value.End) // overlap or touch: one interval
                open = (open.Value.Start, next.End > open.Value.End ? next.End : open.Value.End);
            else
            {
                yield return open.Value;
                open = next;
            }
        }
        if (open is not null) yield return open.Value;
    }

    /// <summary>Overnight windows (start after end) run across midnight.</summary>
    public static TimeSpan Length(RecordingSlot w)
    {
        var span = w.End.ToTimeSpan() - w.Start.ToTimeSpan();
        // Equal start and end gives zero, which becomes a full 24 hours; 22:00–02:00 gives −20 h +
        // 24 h = 4 h.
        return span <= TimeSpan.Zero ? span + TimeSpan.FromDays(1) : span;
    }

    /// <summary>
    /// Hours with the recorder on in a week, measured over a fixed reference week
    /// (Monday through Sunday), counting overnight intervals that spill in from the
    /// day before.
    /// </summary>
    public static double HoursPerWeek(RecordingMode mode, IReadOnlyCollection<RecordingSlot> windows)
    {
        if (mode == RecordingMode.Always) return 168;

        // 1 Jan 2024 is a Monday; any fixed Monday works, since only weekdays matter, not the
        // date.
        var monday = new DateOnly(2024, 1, 1);
        var weekStart = monday.ToDateTime(TimeOnly.MinValue);
        var weekEnd = weekStart.AddDays(7);
        // Each merged interval is clipped to [weekStart, weekEnd); Sunday's overnight spill-in
        // counts, and Sunday's spill-out past the week end is cut off.
        return Intervals(windows, monday.AddDays(-1), 9)
            .Sum(i => Math.Max(0, ((i.End < weekEnd ? i.End : weekEnd) - (i.Start > weekStart ? i.Start : weekStart)).TotalHours));
    }

    /// <summary>
    /// The backslashes escape the colon so it stays a literal ":" instead of the culture's time
    /// separator.
    /// </summary>
    public static string Describe(RecordingSlot w) => $"{DescribeDays(w.Days)} {w.Start:HH\\:mm}–{w.End:HH\\:mm}";

    public static string Describe(RecordingMode mode, IReadOnlyCollection<RecordingSlot> windows) =>
        mode == RecordingMode.Always ? "Grava 24 h"
        : windows.Count == 0 ? "Sem faixas: não grava"
        : string.Join(" · ", windows.OrderBy(w => w.SortOrder).Select(Describe));

    public static readonly DayOfWeek[] WeekOrder =
    {
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
    };

    public static string DescribeDays(WeekDays days)
    {
        if (days == WeekDays.All) return "Todos os dias";
        if (days == WeekDays.Weekdays) return "Seg–Sex";
        if (days == WeekDays.Weekend) return "Sáb e Dom";
        // Named patterns are checked before falling back to a comma list of short names in
        // Monday-first order.
        if (days == (WeekDays.Monday | WeekDays.Tuesday | WeekDays.Wednesday | WeekDays.Thursday | WeekDays.Friday | WeekDays.Saturday)) return "Seg–Sáb";
        var names = WeekOrder.Where(d => days.HasFlag(ToFlag(d))).Select(ShortName).ToList();
        return names.Count == 0 ? "Nenhum dia" : string.Join(", ", names);
    }

    public static string ShortName(DayOfWeek day) => day switch
    {
        DayOfWeek.Sunday    => "Dom",
        DayOfWeek.Monday    => "Seg",
        DayOfWeek.Tuesday   => "Ter",
        DayOfWeek.Wednesday => "Qua",
        DayOfWeek.Thursday  => "Qui",
        DayOfWeek.Friday    => "Sex",
        _                   => "Sáb",
    };

    /// <summary>Human label for a moment relative to now, in Brazilian Portuguese: "hoje 09:00", "amanhã 07:00", "qua 18:00", or "21/06 09:00" a week or more away.</summary>
    public static string DescribeWhen(DateTime local, DateTime nowLocal)
    {
        // Whole-day difference between calendar dates, so 23:59 to 00:01 the next day counts as 1
        // ("amanhã").
        var dayDiff = (local.Date - nowLocal.Date).Days;
        var day = dayDiff switch
        {
            0 => "hoje",
            1 => "amanhã",
            < 7 => ShortName(local.DayOfWeek).ToLower(PtBr),
            _ => local.ToString("dd/MM", PtBr),
        };
        return $"{day} {local:HH\\:mm}";
    }
}
