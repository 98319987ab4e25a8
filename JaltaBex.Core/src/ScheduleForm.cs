using System.Globalization;
using JaltaBex.Core.Entities;

namespace JaltaBex.Core;

/// <summary>
/// O formulário de horários do cadastro de spots exatamente como o operador o preenche: um dia com
/// horário(s), ou uma recorrência (período, dias da semana e horários), mais a tolerância. Nada é lido
/// antes de pedido; as mensagens de erro são para o operador.
/// </summary>
public sealed record ScheduleForm(
    bool IsRecurrence,
    string SingleDate,
    string SingleTime,
    IReadOnlyCollection<DayOfWeek> Days,
    string RecurrenceTimes,
    string RecurrenceFrom,
    string RecurrenceTo,
    string Tolerance)
{
    /// <summary>Maior tolerância aceita, uma hora para cada lado (a mesma trava de ScheduleService).</summary>
    private const int MaxToleranceSeconds = 3600;

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>De onde vêm os horários gravados por este formulário.</summary>
    public ScheduleSource Source => IsRecurrence ? ScheduleSource.Recurrence : ScheduleSource.Manual;

    /// <summary>
    /// Sem horário digitado: o spot é salvo sem grade. As datas já vêm preenchidas, por isso só o
    /// horário conta.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(IsRecurrence ? RecurrenceTimes : SingleTime);

    /// <summary>Lê uma data dd/MM/aaaa (também d/M/aaaa); lança <see cref="FormatException"/> com a mensagem.</summary>
    public static DateOnly ParseDate(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) throw new FormatException("Informe a data (dd/mm/aaaa).");
        if (!DateOnly.TryParseExact(text.Trim(), ["dd/MM/yyyy", "d/M/yyyy"], PtBr, DateTimeStyles.None, out var date))
            throw new FormatException($"Data inválida: \"{text.Trim()}\". Use dd/mm/aaaa.");
        return date;
    }

    /// <summary>A tolerância em segundos, inteira, de 0 a 3600.</summary>
    public int ParseTolerance()
    {
        if (!int.TryParse(Tolerance?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
            throw new FormatException("A tolerância deve ser um número inteiro de segundos.");
        if (seconds is < 0 or > MaxToleranceSeconds)
            throw new ArgumentException($"A tolerância deve ficar entre 0 e {MaxToleranceSeconds} segundos.");
        return seconds;
    }

    /// <summary>
    /// Os instantes locais a cadastrar, em ordem. Uma recorrência cujo período não tem nenhum dos dias
    /// escolhidos dá lista vazia; o chamador decide se isso é erro.
    /// </summary>
    /// <exception cref="FormatException">Data ou horário ilegível.</exception>
    /// <exception cref="ArgumentException">Período invertido, sem dias, sem horários ou grande demais.</exception>
    public IReadOnlyList<DateTime> Expand()
    {
        if (IsRecurrence)
        {
            var from = ParseDate(RecurrenceFrom);
            var to = ParseDate(RecurrenceTo);
            return Recurrence.Expand(from, to, Days, Recurrence.ParseTimes(RecurrenceTimes ?? ""));
        }

        // One day: every typed time on that date, whatever weekdays are ticked for recurrences.
        var date = ParseDate(SingleDate);
        return Recurrence.Expand(date, date, [date.DayOfWeek], Recurrence.ParseTimes(SingleTime ?? ""));
    }

    /// <summary>
    /// O que será criado, em palavras, antes de clicar em Adicionar. <c>Invalid</c> diz que os valores
    /// não passam, e <c>Text</c> traz então o motivo.
    /// </summary>
    public (string Text, bool Invalid) Preview()
    {
        // An empty form is not an error: a new spot may be saved without schedule.
        if (IsEmpty)
            return (IsRecurrence ? "Digite os horários de cada dia da recorrência." : "Digite o horário da veiculação.", false);
        try
        {
            var tolerance = ParseTolerance();
            var times = Expand();
            if (times.Count == 0) return ("Nenhum dos dias escolhidos cai dentro do período.", true);

            var clock = string.Join(", ", times.Select(t => TimeOnly.FromDateTime(t)).Distinct().Order().Select(Clock));
            var days = times.Select(DateOnly.FromDateTime).Distinct().ToList();
            var count = times.Count == 1 ? "1 veiculação" : $"{times.Count:N0} veiculações";
            string text;
            if (days.Count == 1)
                text = $"{count} em {days[0].ToString("dd/MM/yyyy", PtBr)} às {clock}";
            else
                text = $"{count} em {days.Count:N0} dias, de {days[0].ToString("dd/MM/yyyy", PtBr)} a {days[^1].ToString("dd/MM/yyyy", PtBr)}, às {clock}";
            text += $" · tolerância ± {tolerance} s.";
            // Past times are allowed: they are audited against the recordings already made.
            if (times[0] < DateTime.Now)
                text += " Horários no passado serão auditados com as gravações existentes.";
            return (text, false);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return (ex.Message, true);
        }
    }

    /// <summary>HH:mm, com os segundos só quando foram digitados.</summary>
    private static string Clock(TimeOnly t) => t.ToString(t.Second == 0 ? "HH:mm" : "HH:mm:ss", PtBr);
}
