/*
 * Drives an audit screen for one day's scheduled results. LoadAsync rebuilds the input list, then
 * results are reread whenever the day, input or status filter changes or the schedule service
 * raises Changed. Each reload rebuilds the per-status counts from every item of the day and the
 * rows from the items that pass the filter, then reselects the row with the same id if it is still
 * there. Commands act on the selected row: playing it, exporting an evidence clip, transcribing it
 * or resetting it for reauditing.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using JaltaBex.App.Access;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using JaltaBex.Transcription;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JaltaBex.App.ViewModels;

public partial class AuditViewModel : ObservableObject, IPageLoad
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private readonly ScheduleService _schedule;
    private readonly InputService _inputs;
    private readonly SettingsService _settings;
    private readonly TranscriptionService _transcription;
    private readonly PlayerViewModel _player;
    private readonly Navigator _navigator;
    /// <summary>
    /// Set while LoadAsync refills InputOptions, so the SelectedInput change it causes does not
    /// start a reload against a half-built list; LoadAsync reloads once at the end instead.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Each reload takes the next number; after its await, a reload whose number is no longer
    /// current drops its results.
    /// </summary>
    private int _reloadVersion;

    [ObservableProperty] private DateOnly _day;
    [ObservableProperty] private string _dayText = "";
    [ObservableProperty] private Option<int?>? _selectedInput;
    [ObservableProperty] private FilterOption? _selectedFilter;
    [ObservableProperty] private AuditRowViewModel? _selected;
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private string? _transcript;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTranscribe))]
    private bool _isTranscribing;
    [ObservableProperty] private string? _detailError;

    public bool SelectedIsLiveRead => Selected?.Item.Spot?.IsLiveRead == true;
    public bool CanTranscribe => !IsTranscribing && !SelectedIsLiveRead;
    public string ListenText => SelectedIsLiveRead ? "Ouvir o trecho falado" : "Ouvir e comparar (A/B)";

    public ObservableCollection<AuditRowViewModel> Rows { get; } = [];
    public ObservableCollection<Option<int?>> InputOptions { get; } = [];
    public ObservableCollection<StatusCount> Counts { get; } = [];
    public IReadOnlyList<FilterOption> Filters { get; } = AuditStatusFilters.All;

    public bool HasSelection => Selected is not null;

    public AuditViewModel(ScheduleService schedule, InputService inputs, SettingsService settings,
                          TranscriptionService transcription, PlayerViewModel player, Navigator navigator)
    {
        _schedule = schedule;
        _inputs = inputs;
        _settings = settings;
        _transcription = transcription;
        _player = player;
        _navigator = navigator;
        // Abre no dia de hoje, com todos os status; a carga vem do LoadAsync da navegação.
        _day = DateOnly.FromDateTime(DateTime.Today);
        _selectedFilter = Filters[0];
        // Resultado novo, reauditoria ou transcrição gravada: a lista do dia é relida.
        _schedule.Changed += OnReloadRequested;
    }

    public async Task LoadAsync()
    {
        _loading = true;
        // The previous input id is kept so the same option is reselected after the rebuild; if
        // that input is gone, the selection falls back to "Todas as entradas" at index 0.
        var previousInput = SelectedInput?.Value;

        InputOptions.Clear();
        InputOptions.Add(new Option<int?>(null, "Todas as entradas"));
        // Sorting on !IsActive puts active inputs first, because false orders before true; OrderBy
        // is stable, so each group keeps the service's order.
        foreach (var input in (await _inputs.GetAllAsync()).OrderBy(i => !i.IsActive))
            InputOptions.Add(new Option<int?>(input.Id, input.DisplayName));
        SelectedInput = InputOptions.FirstOrDefault(o => o.Value == previousInput) ?? InputOptions[0];

        _loading = false;
        await ReloadAsync();
    }

    [RelayCommand]
    private void PreviousDay() => Day = Day.AddDays(-1);

    [RelayCommand]
    private void NextDay() => Day = Day.AddDays(1);

    [RelayCommand]
    private void Today() => Day = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Each change starts a reload without awaiting it; of overlapping reloads, only the latest sets
    /// the rows.
    /// </summary>
    partial void OnDayChanged(DateOnly value) => _ = ReloadAsync();
    partial void OnSelectedInputChanged(Option<int?>? value) => _ = ReloadAsync();
    partial void OnSelectedFilterChanged(FilterOption? value) => _ = ReloadAsync();

    /// <summary>
    /// The generated setter only notifies Selected itself, so the computed properties that read it
    /// are raised here. The transcript shown resets to the new row's stored one, or null when
    /// nothing is selected.
    /// </summary>
    partial void OnSelectedChanged(AuditRowViewModel? value)
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectedIsLiveRead));
        OnPropertyChanged(nameof(CanTranscribe));
        OnPropertyChanged(nameof(ListenText));
        Transcript = value?.Result.Transcript;
        DetailError = null;
    }

    private async Task ReloadAsync()
    {
        if (_loading) return;

        // The pt-BR long form starts with a lowercase weekday name, so only its first letter is
        // uppercased.
        var text = Day.ToString("dddd, dd 'de' MMMM 'de' yyyy", PtBr);
        DayText = char.ToUpper(text[0]) + text[1..];

        var version = ++_reloadVersion;
        var items = await _schedule.GetResultsAsync(
            ResultFilter.ForLocalDays(Day, Day, SelectedInput?.Value));
        // A newer reload started during the await, so these items are stale.
        if (version != _reloadVersion) return;

        Counts.Clear();
        // Counts cover every item of the day, before status filtering, using the status computed
        // at the current UTC time, in the order ok, warn, error, info, then any other kind.
        foreach (var group in items.Select(i => StatusText.For(i, DateTime.UtcNow)).GroupBy(s => s).OrderBy(g => Order(g.Key.Kind)))
            Counts.Add(new StatusCount(group.Key.Text, group.Count(), group.Key.Kind));

        // An empty status list means no filtering, so every item becomes a row.
        var statuses = SelectedFilter?.Statuses ?? [];
        var selectedId = Selected?.Item.Id;
        Rows.Clear();
        foreach (var item in items.Where(i => statuses.Length == 0 || statuses.Contains(i.Result.Status)))
            Rows.Add(new AuditRowViewModel(item));

        IsEmpty = Rows.Count == 0;
        // The selection is kept across reloads by id; if that item is filtered out or gone,
        // Selected becomes null and the detail state is cleared.
        Selected = Rows.FirstOrDefault(r => r.Item.Id == selectedId);
    }

    [RelayCommand]
    private async Task ListenAsync(AuditRowViewModel? row)
    {
        // A row passed as the command parameter wins over the current selection, and it is
        // selected before playback starts.
        var target = row ?? Selected;
        if (target is null) return;
        Selected = target;
        await _player.LoadAuditAsync(target.Item);
    }

    [RelayCommand]
    private void ExportEvidence()
    {
        if (!AccessUi.Allow("exportar.arquivos", "Exportar evidência da auditoria")) return;

        var row = Selected;
        if (row is null) return;

        var item = row.Item;
        var duration = item.Spot.DurationSeconds;
        DateTime start, end;
        // The clip runs from 10 s before detection to 10 s after the detected end, or after
        // detection plus the spot duration when no end is stored. For example, detection at
        // 12:00:00 with no end and a 30 s spot gives 11:59:50 to 12:00:40.
        if (item.Result.DetectedUtc is { } detected)
        {
            start = detected.AddSeconds(-10d);
            end = (item.Result.DetectedEndUtc ?? detected.AddSeconds(duration)).AddSeconds(10d);
        }
        else
        {
            (start, end) = AuditRules.StrictWindow(item, duration);
        }

        // The callback only prefills when the page reached is an ExportViewModel; the file name is
        // the spot code plus the local scheduled time.
        _navigator.Go("Exportar mídia", async page =>
        {
            if (page is ExportViewModel export)
                await export.PrefillAsync(item.AudioInputId, start, end,
                    $"{item.Spot.Code}_{item.ScheduledUtc.ToLocalTime():yyyyMMdd_HHmmss}");
        });
    }

    [RelayCommand]
    private async Task TranscribeAsync()
    {
        if (!AccessUi.Allow("auditoria.reprocessar", "Transcrever resultado da auditoria")) return;
        var row = Selected;
        if (row is null) return;

        DetailError = null;
        var settings = await _settings.GetAsync();
        // The model is checked before IsTranscribing is set, so a missing model yields only the
        // message and the busy state never flips.
        if (!TranscriptionService.IsModelAvailable(settings.TranscriptionModel))
        {
            DetailError = "Baixe o modelo de transcrição em Configurações para usar este recurso.";
            return;
        }

        IsTranscribing = true;
        try
        {
            Transcript = await _transcription.TranscribeResultAsync(row.Item);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or InvalidDataException)
        {
            // Only I/O, invalid-operation and invalid-data failures become a detail message; any
            // other exception propagates.
            DetailError = $"Falha na transcrição: {ex.Message}";
        }
        finally
        {
            // The finally block resets the flag, so CanTranscribe is enabled again after both
            // success and failure.
            IsTranscribing = false;
        }
    }

    [RelayCommand]
    private async Task ReauditAsync()
    {
        if (!AccessUi.Allow("auditoria.reprocessar", "Auditar de novo")) return;
        var row = Selected;
        if (row is null || !row.CanReaudit) return;
        try
        {
            await _schedule.ResetResultAsync(row.Item.Id);
            // Clearing the selection also clears the transcript and error of the reset row.
            Selected = null;
        }
        catch (InvalidOperationException ex)
        {
            DetailError = ex.Message;
        }
    }

    [RelayCommand]
    private void CloseDetail() => Selected = null;

    /// <summary>
    /// This is the sort key for the status counts; unknown kinds go last.
    /// </summary>
    private static int Order(string kind) => kind switch
    {
        "ok" => 0, "warn" => 1, "error" => 2, "info" => 3, _ => 4
    };

    private void OnReloadRequested(object sender, EventArgs e)
    {
        // The reload is posted to the application dispatcher, so the bound collections are changed
        // on the UI thread whichever thread raised Changed.
        Application.Current.Dispatcher.BeginInvoke(async () => await ReloadAsync());
    }
}
