using System.Globalization;

namespace JaltaBex.Core;

/// <summary>
/// Expands a recurrence rule — a date range plus weekdays and times of day — into
/// the concrete local launch instants. Pure: no clock, no I/O.
/// </summary>
public static class Recurrence
{
    /// <summary>Cap on one rule's occurrences.</summary>
    public const int MaxOccurrences = 5000;

    /// <exception cref="ArgumentException">Empty inputs or more than <see cref="MaxOccurrences"/> results.</exception>
    public static IReadOnlyList<DateTime> Expand(
        DateOnly from,
        DateOnly to,
        IReadOnlyCollection<DayOfWeek> days,
        IReadOnlyCollection<TimeOnly> times)
    {
        // Messages are in Portuguese because they are shown to the user.
        if (to < from) throw new ArgumentException("A data final é anterior à inicial.");
        if (days.Count == 0) throw new ArgumentException("Escolha pelo menos um dia da semana.");
        if (times.Count == 0) throw new ArgumentException("Informe pelo menos um horário.");

        var instants = new List<DateTime>();
        for (var day = from; day <= to; day = day.AddDays(1))
        {
            if (!days.Contains(day.DayOfWeek)) continue;
            // Duplicate times are dropped, and times are sorted so each day's instants come out in
            // order.
            foreach (var time in times.Distinct().Order())
            {
                // Instants are marked Local to match the local-time convention used for segment
                // naming and schedules.
                instants.Add(day.ToDateTime(time, DateTimeKind.Local));
                // The check runs as each instant is added, so an oversized range stops early
                // instead of building the full list; exactly MaxOccurrences is still allowed.
                if (instants.Count > MaxOccurrences)
                    throw new ArgumentException($"A recorrência gera mais de {MaxOccurrences} horários. Reduza o período.");
            }
        }
        return instants;
    }

    /// <summary>
    /// Parses a comma/semicolon/space/newline separated list of times. Accepts
    /// <c>6:00, 06:00, 06:00:00</c>.
    /// </summary>
    /// <exception cref="FormatException">When a token is not a time.</exception>
    public static IReadOnlyList<TimeOnly> ParseTimes(string text)
    {
        // Blank input yields an empty list with no error; Expand then rejects it as having no
        // times.
        var tokens = text.Split([',', ';', ' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries);
        var result = new List<TimeOnly>();
        foreach (var token in tokens)
        {
            // Single-digit hours are accepted ("6:00"), but seconds must have two digits and AM/PM
            // is not accepted.
            if (!TimeOnly.TryParseExact(token, ["H:mm", "HH:mm", "H:mm:ss", "HH:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
                throw new FormatException($"Horário inválido: \"{token}\". Use HH:mm ou HH:mm:ss.");
            result.Add(time);
        }
        return result;
    }
}
