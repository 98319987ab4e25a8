using System.Globalization;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JaltaBex.App.ViewModels;

/// <summary>
/// Uma janela de gravação dentro do editor de modo agendado.
/// Guarda a janela e, ao ser modificada, avisa o pai via <paramref name="changed"/>.
/// </summary>
public partial class RecordingSlotRowViewModel : ObservableObject
{
    public RecordingSlotRowViewModel(WeekDays days, TimeOnly start, TimeOnly end, Action changed)
    {
        // Days are built in RecordingPlan.WeekOrder so the checkboxes keep a fixed week order
        // regardless of the flag values.
        Days = RecordingPlan.WeekOrder
            .Select(d => new DayChoice(d, RecordingPlan.ShortName(d)) { IsChecked = days.HasFlag(RecordingPlan.ToFlag(d)) })
            .ToList();
        // Each day toggle notifies the parent, so editing any checkbox marks the schedule as
        // changed.
        foreach (var day in Days)
            day.PropertyChanged += (_, _) => changed();

        _start = start.ToString("HH:mm");
        _end = end.ToString("HH:mm");
        // Only Start and End edits trigger changed; other property notifications from this object
        // are ignored.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(Start) or nameof(End)) changed();
        };
    }

    public IReadOnlyList<DayChoice> Days { get; }

    [ObservableProperty]
    private string _start;

    [ObservableProperty]
    private string _end;

    /// <summary>Dias marcados, como na seleção do relatório.</summary>
    public WeekDays SelectedDays => Days.Where(d => d.IsChecked).Aggregate(WeekDays.None,
        (acc, d) => acc | RecordingPlan.ToFlag(d.Day));

    /// <summary>Valida e converte numa janela do modelo; erro de formato na exceção, não na UI.</summary>
    public RecordingSlot ToWindow(int index) => new()
    {
        Days = SelectedDays,
        Start = ParseTime(Start, $"Faixa {index + 1}: início"),
        End = ParseTime(End, $"Faixa {index + 1}: fim"),
    };

    /// <summary>
    /// Accepts "6:00" or "06:00" with invariant culture; surrounding spaces are trimmed, and null
    /// or other formats throw FormatException carrying the field label.
    /// </summary>
    private static TimeOnly ParseTime(string text, string field)
    {
        if (!TimeOnly.TryParseExact(text?.Trim(), ["H:mm", "HH:mm"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            throw new FormatException($"{field} inválido (\"{text}\"). Use HH:mm, ex.: 06:00.");
        return parsed;
    }
}
