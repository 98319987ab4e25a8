using System.Globalization;

namespace JaltaBex.Core;

/// <summary>
/// The "only these hours" filter exactly as an operator types it: five strings, nothing parsed yet.
/// Kept separate from <see cref="OpenPeriod"/> (the thing a search actually runs on) so that "which box
/// had a typo in it" has no business leaking into that.
/// </summary>
public sealed record OpenScheduleForm(string From, string To, string WindowStart, string WindowEnd, string MinPerDay)
{
    /// <summary>
    /// Longest range accepted, so one mistyped extra digit cannot start a run over years of recordings.
    /// </summary>
    public const int MaxDays = 366;

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Parse and validate the typed values; throws <see cref="FormatException"/> or
    /// <see cref="ArgumentException"/> with a message for the operator.
    /// </summary>
    public OpenPeriod Parse()
    {
        // ScheduleForm.ParseDate is expected to throw for bad input; Preview relies on that being
        // FormatException or ArgumentException.
        var from = ScheduleForm.ParseDate(From);
        var to = ScheduleForm.ParseDate(To);
        var start = ParseTime(WindowStart, "início da faixa");
        var end = ParseTime(WindowEnd, "fim da faixa");

        int? minPerDay = null;
        if (!string.IsNullOrWhiteSpace(MinPerDay))
        {
            // Only an integer passes here; the 1–500 bounds are enforced later in Validate.
            if (!int.TryParse(MinPerDay.Trim(), out var n)) throw new FormatException("O mínimo por dia deve ser um número.");
            minPerDay = n;
        }

        Validate(from, to, start, end, minPerDay);
        return new OpenPeriod(from, to, start, end, minPerDay);
    }

    public static void Validate(DateOnly from, DateOnly to, TimeOnly? windowStart, TimeOnly? windowEnd, int? minPerDay)
    {
        if (to < from) throw new ArgumentException("A data final é anterior à inicial.");
        // The range counts both ends: the same day is 1 day, so 1 Jan to 31 Dec of a leap year is
        // exactly 366.
        if (to.DayNumber - from.DayNumber + 1 > MaxDays) throw new ArgumentException($"O período pode ter no máximo {MaxDays} dias.");
        if (windowStart.HasValue != windowEnd.HasValue) throw new ArgumentException("Informe o início e o fim da faixa de horário, ou deixe os dois vazios.");
        // A window whose end precedes its start is accepted; only an empty, equal window is
        // refused.
        if (windowStart.HasValue && windowStart == windowEnd) throw new ArgumentException("O início e o fim da faixa de horário são iguais.");
        if (minPerDay is < 1 or > 500) throw new ArgumentException("O mínimo por dia deve ficar entre 1 e 500.");
    }

    /// <summary>
    /// Plain-language restatement of the filter, for proof before committing to a run. <c>Invalid</c> means
    /// the values do not parse or validate, and <c>Text</c> then holds the reason.
    /// </summary>
    public (string Text, bool Invalid) Preview()
    {
        try
        {
            var p = Parse();
            var text = p.From == p.To
                ? $"Procurado em toda a programação de {p.From.ToString("dd/MM/yyyy", PtBr)}"
                : $"Procurado em toda a programação de {p.From.ToString("dd/MM/yyyy", PtBr)} a {p.To.ToString("dd/MM/yyyy", PtBr)}";

            if (p.WindowStart is { } start && p.WindowEnd is { } end)
                text += $", das {start.ToString("HH:mm", PtBr)} às {end.ToString("HH:mm", PtBr)}";
            if (p.MinPerDay is { } n)
                text += $" · mínimo {n} por dia";
            // Past days are allowed, but worth saying out loud: only existing recordings are searched for them.
            if (p.From < DateOnly.FromDateTime(DateTime.Today))
                text += ". Dias passados são varridos nas gravações existentes";

            return (text + ".", false);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return (ex.Message, true);
        }
    }

    /// <summary>Null for an empty box ("no filter"), throws for a non-empty box that doesn't parse.</summary>
    private static TimeOnly? ParseTime(string text, string what)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Both one- and two-digit hours are accepted, so "9:05" and "09:05" parse the same.
        if (!TimeOnly.TryParseExact(text.Trim(), ["H:mm", "HH:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
            throw new FormatException($"Horário inválido no {what}: \"{text}\". Use HH:mm.");
        return t;
    }
}
