using System.Globalization;
using JaltaBex.Core.Entities;
using JaltaBex.Matching;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JaltaBex.App.ViewModels;

public class SpotRowViewModel(SpotSummary summary)
{
    private readonly SpotSummary _s = summary;

    public Spot Spot { get; } = summary.Spot;
    public string Code => Spot.Code;
    public string Name => Spot.Name;
    public string Advertiser => Spot.Advertiser;
    public string InputName => _s.InputName;
    public int ScheduledCount => _s.ScheduledCount;
    public bool IsLiveRead => Spot.IsLiveRead;
    public bool CanPreview => !Spot.IsLiveRead;

    /// <summary>Duração do comercial. Comercial lido ao vivo fica marcado com "~".</summary>
    public string Duration
    {
        get
        {
            // Rounds to whole seconds before formatting: 29.6 s shows as "0:30". The "m:ss" format
            // wraps at an hour, so 3600 s shows as "0:00".
            var t = TimeSpan.FromSeconds(Math.Round(Spot.DurationSeconds));
            return (Spot.IsLiveRead ? "~" : "") + t.ToString(@"m\:ss");
        }
    }

    /// <summary>Agenda e cobertura numa linha só: horários, períodos indeterminados e quantos itens já
    /// foram auditados.</summary>
    public string Schedule
    {
        get
        {
            var open = _s.OpenPeriods switch
            {
                0 => "",
                1 => "indeterminado",
                _ => $"{_s.OpenPeriods} períodos indeterminados",
            };
            // With no fixed times, the open-period text becomes the whole line, capitalised: 1
            // open period gives "Indeterminado". With neither, the line reads "Sem horários".
            if (_s.ScheduledCount == 0)
                return open.Length > 0 ? char.ToUpper(open[0]) + open[1..] : "Sem horários";
            var coverage = $"{_s.ScheduledCount} horário(s) · {_s.AuditedCount} auditado(s)";
            // Example: 12 times, 5 audited, 2 open periods gives "12 horário(s) · 5 auditado(s) ·
            // 2 períodos indeterminados".
            return open.Length > 0 ? coverage + " · " + open : coverage;
        }
    }

    public string Next => _s.NextUtc is { } n
        ? $"Próximo: {n.ToLocalTime():dd/MM HH:mm}"
        : "";
}

/// <summary>Item agendado rebaixado a texto para o calendário. [Text] é só a hora; [Status] é a
/// data-e-descrição completa; [StatusKind] dirige as cores do chip.</summary>
public class ScheduleChipViewModel
{
    private readonly (string Text, string Kind) _status;

    public ScheduleChipViewModel(ScheduleItem item, DateTime nowUtc)
    {
        // The status is computed once against the given instant, so it does not change while the
        // chip is alive.
        _status = StatusText.For(item, nowUtc);
        Item = item;
    }

    public ScheduleItem Item { get; }
    public string Text => Item.ScheduledUtc.ToLocalTime().ToString("HH:mm");
    /// <summary>
    /// A result means the item has been captured; captured items are the ones counted as audited
    /// and never offered for deletion.
    /// </summary>
    public bool CanDelete => Item.Result is null; // só os não capturados
    /// <summary>Data e descrição completa do item.</summary>
    public string Status => $"{Item.ScheduledUtc.ToLocalTime():dd/MM HH:mm:ss} · {_status.Text}";
    public string StatusKind => _status.Kind;
}

/// <summary>Um dia do calendário: a data ("Hoje · qui, 14/05") e os chips dos agendados daquele dia.</summary>
public class ScheduleDayViewModel
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public ScheduleDayViewModel(DateOnly day, IReadOnlyList<ScheduleChipViewModel> chips)
    {
        Day = day;
        Chips = chips;
    }

    public DateOnly Day { get; }
    public IReadOnlyList<ScheduleChipViewModel> Chips { get; }

    public string Title
    {
        get
        {
            // Compared with the local date, so "Hoje", "Amanhã" and "Ontem" follow the machine's
            // clock and time zone.
            var today = DateOnly.FromDateTime(DateTime.Today);
            var label = Day.ToString("ddd, dd/MM", PtBr);
            // The pt-BR day abbreviation starts in lowercase, for example "qui", so its first
            // letter is raised: "Qui, 14/05".
            label = char.ToUpper(label[0]) + label[1..];
            if (Day == today)
                return "Hoje · " + label;
            if (Day == today.AddDays(1))
                return "Amanhã · " + label;
            if (Day == today.AddDays(-1))
                return "Ontem · " + label;
            return label;
        }
    }

    /// <summary>
    /// A chip that cannot be deleted is one with a result, so this count equals the captured items
    /// of the day.
    /// </summary>
    public int AuditedCount => Chips.Count(c => !c.CanDelete);
    public string Summary => (Chips.Count == 1 ? "1 horário" : $"{Chips.Count} horários")
                             + (AuditedCount > 0 ? $" · {AuditedCount} auditado(s)" : "");
    // A lixeira do dia só age sobre os não capturados — e fica desabilitada quando não há nada a remover.
    public bool CanDeleteDay => Chips.Any(c => c.CanDelete);
}

public class OpenPeriodViewModel(OpenSchedule open)
{
    public OpenSchedule Open { get; } = open;
    public string Text => Open.Describe();

    /// <summary>Até onde a varredura do período chegou.</summary>
    public string Progress
    {
        get
        {
            // A scan with no recorded position, or one not past the start, counts as not begun; a
            // position at or beyond the end counts as finished.
            if (Open.ScannedUntilUtc is not { } until || until <= Open.StartUtc)
                return "Varredura ainda não começou";
            return until >= Open.EndUtc
                ? "Varredura concluída"
                : $"Gravação varrida até {until.ToLocalTime():dd/MM HH:mm}";
        }
    }
}

/// <summary>Um dia da semana marcável.</summary>
public partial class DayChoice(DayOfWeek day, string label) : ObservableObject
{
    public DayOfWeek Day { get; } = day;
    public string Label { get; } = label;
    [ObservableProperty] private bool _isChecked;
}
