/*
 * Holds one audio input's alert settings for editing: whether alerts are on, plus its own list of
 * quiet windows, each edited through a RecordingSlotRowViewModel. The constructor loads saved
 * windows by SortOrder, and ToEntity writes them back. Every edit calls the shared changed
 * callback, which each slot row also receives.
 */
using System.Collections.ObjectModel;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JaltaBex.App.ViewModels;

/// <summary>
/// Por input (emissora), em Alertas: ligado/desligado + suas janelas de silêncio — exclusivas dela
/// (reusa <see cref="RecordingSlotRowViewModel"/>: dias + de/até, com várias janelas).
/// </summary>
public partial class AlertInputRowViewModel : ObservableObject
{
    private readonly Action _changed;

    public AlertInputRowViewModel(AudioInput input, AlertInput? config, Action changed)
    {
        _changed = changed;
        InputId = input.Id;
        Name = input.Name;
        // With no saved config, alerts start enabled; assigning the field skips OnEnabledChanged,
        // so loading never fires the callback.
        _enabled = config?.Enabled ?? true;
        foreach (var w in (config?.QuietSlots ?? []).OrderBy(s => s.SortOrder))
            Slots.Add(new RecordingSlotRowViewModel(w.Days, w.Start, w.End, changed));
    }

    public int InputId { get; }
    public string Name { get; }
    public ObservableCollection<RecordingSlotRowViewModel> Slots { get; } = [];

    [ObservableProperty] private bool _enabled;

    partial void OnEnabledChanged(bool value) => _changed();

    [RelayCommand]
    private void AddSlot()
    {
        // A new window covers every day from 00:00 to 06:00.
        Slots.Add(new RecordingSlotRowViewModel(WeekDays.All, new TimeOnly(0, 0), new TimeOnly(6, 0), _changed));
        _changed();
    }

    [RelayCommand]
    private void RemoveSlot(RecordingSlotRowViewModel slot)
    {
        Slots.Remove(slot);
        _changed();
    }

    /// <summary>
    /// SortOrder is renumbered from each slot's position in Slots, so removing the first of three
    /// windows saves the other two as 0 and 1.
    /// </summary>
    public AlertInput ToEntity() => new()
    {
        AudioInputId = InputId,
        Enabled = Enabled,
        QuietSlots = Slots.Select((s, i) => s.ToWindow(i))
            .Select((w, i) => new AlertQuietSlot { Days = w.Days, Start = w.Start, End = w.End, SortOrder = i })
            .ToList(),
    };
}
