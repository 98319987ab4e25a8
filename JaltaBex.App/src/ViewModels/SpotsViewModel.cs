/*
 * Drives the spot registration page: it loads the inputs and a filter list, fills the spot rows,
 * and switches between an editor panel and an import panel through the Panel string. The editor
 * fields feed a ScheduleForm or an OpenScheduleForm, whose Preview is recomputed on each field
 * change. Saving creates or updates a spot through SpotService and, for a new spot, then adds its
 * schedule times or open period. After each schedule change, both the rows and the editor's
 * grouped schedule chips are reloaded. The class also serves as a tour host that opens a new-spot
 * editor and switches its modes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using JaltaBex.Audio;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using JaltaBex.Matching;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace JaltaBex.App.ViewModels;

/// <summary>
/// Cadastro dos spots (gravados e testemunhais) de cada entrada, com os horarios de
/// veiculacao, os periodos indeterminados e a importacao da grade em JSON.
/// </summary>
public partial class SpotsViewModel : ObservableObject, IPageLoad, JaltaBex.App.Tour.ITourHost
{
    private readonly SpotService _spots;
    private readonly ScheduleService _schedule;
    private readonly OpenScheduleService _opens;
    private readonly ImportService _importer;
    private readonly InputService _inputs;
    private readonly SettingsService _settings;
    private readonly PreviewPlayer _player;
    private readonly LiveReadAuditor _liveReads;
    /// <summary>
    /// True while LoadAsync rebuilds the filter list, so that setting SelectedFilter there does not
    /// start a second row load.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Ensures the weekday change handlers are attached only once; otherwise each New or Edit would
    /// add one more handler to every day.
    /// </summary>
    private bool _daysHooked;

    // Quantos horarios o editor mostra no maximo.
    private const int MaxChips = 2000;

    /// <summary>
    /// Used to format dates as dd/MM/yyyy and to read numbers that use a decimal comma.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public SpotsViewModel(
        SpotService spots, ScheduleService schedule, OpenScheduleService opens, ImportService importer,
        InputService inputs, SettingsService settings,
        PreviewPlayer player, LiveReadAuditor liveReads)
    {
        _spots = spots;
        _schedule = schedule;
        _opens = opens;
        _importer = importer;
        _inputs = inputs;
        _settings = settings;
        _player = player;
        _liveReads = liveReads;
    }

    public ObservableCollection<SpotRowViewModel> Rows { get; } = [];
    public ObservableCollection<ScheduleDayViewModel> ScheduleDays { get; } = [];
    public ObservableCollection<OpenPeriodViewModel> OpenPeriods { get; } = [];
    public ObservableCollection<AudioInput> Inputs { get; } = [];
    public ObservableCollection<Option<int?>> FilterOptions { get; } = [];
    public ObservableCollection<DayChoice> Days { get; } = [
        new(DayOfWeek.Monday, "Seg"), new(DayOfWeek.Tuesday, "Ter"), new(DayOfWeek.Wednesday, "Qua"),
        new(DayOfWeek.Thursday, "Qui"), new(DayOfWeek.Friday, "Sex"), new(DayOfWeek.Saturday, "Sáb"),
        new(DayOfWeek.Sunday, "Dom"),
    ];

    [ObservableProperty] private string _countText = "";
    [ObservableProperty] private Option<int?>? _selectedFilter;
    /// <summary>
    /// Also drives whether NewCommand can run, so a page without inputs cannot open a new spot.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(NewCommand))] private bool _hasInputs;
    /// <summary>
    /// Holds "editor", "import" or null for no panel; IsEditorOpen and IsImportOpen are derived
    /// from it.
    /// </summary>
    [ObservableProperty] private string? _panel;
    /// <summary>
    /// Zero means a spot not yet saved; after the first save it holds the new spot's Id.
    /// </summary>
    [ObservableProperty] private int _editingId;
    [ObservableProperty] private string _editorTitle = "";
    [ObservableProperty] private AudioInput? _editorInput;
    /// <summary>
    /// Set from the row when editing starts, then recomputed by LoadChipsAsync from the spot's
    /// times and periods.
    /// </summary>
    [ObservableProperty] private bool _canChangeInput = true;
    [ObservableProperty] private string _code = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _advertiser = "";
    [ObservableProperty] private string? _sourcePath;
    [ObservableProperty] private string _fileText = "";
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isLiveRead;
    [ObservableProperty] private string _liveReadItems = "";
    [ObservableProperty] private string _script = "";
    /// <summary>
    /// Kept as text for the input box and parsed only on save or test.
    /// </summary>
    [ObservableProperty] private string _liveReadSeconds = "60";
    [ObservableProperty] private bool _isRecurrence;
    [ObservableProperty] private string _singleDate = "";
    [ObservableProperty] private string _singleTime = "";
    [ObservableProperty] private string _recurrenceTimes = "";
    [ObservableProperty] private string _recurrenceFrom = "";
    [ObservableProperty] private string _recurrenceTo = "";
    /// <summary>
    /// Kept as text and parsed by ScheduleForm.ParseTolerance; OnIsLiveReadChanged may swap it
    /// between the two default values.
    /// </summary>
    [ObservableProperty] private string _tolerance = AuditRules.DefaultToleranceSeconds.ToString();
    [ObservableProperty] private string? _scheduleMessage;
    [ObservableProperty] private string? _scheduleError;
    [ObservableProperty] private string _scheduleTotals = "";
    [ObservableProperty] private bool _isOpenMode;
    [ObservableProperty] private string _openFrom = "";
    [ObservableProperty] private string _openTo = "";
    [ObservableProperty] private string _openWindowStart = "";
    [ObservableProperty] private string _openWindowEnd = "";
    [ObservableProperty] private string _openMinPerDay = "";
    [ObservableProperty] private string _schedulePreview = "";
    [ObservableProperty] private bool _schedulePreviewIsError;
    [ObservableProperty] private string _importTitle = "";
    [ObservableProperty] private string _importSummary = "";
    [ObservableProperty] private bool _importFailed;
    public ObservableCollection<string> ImportErrors { get; } = [];

    public bool IsEditorOpen => Panel == "editor";
    public bool IsImportOpen => Panel == "import";
    /// <summary>
    /// Everything that depends on new versus saved goes through this flag.
    /// </summary>
    public bool IsExisting => EditingId != 0;

    partial void OnSelectedFilterChanged(Option<int?>? value)
    {
        // Changing the filter reloads the rows, except while LoadAsync is rebuilding the options.
        if (!_loading) _ = LoadRowsAsync();
    }

    partial void OnPanelChanged(string? value)
    {
        OnPropertyChanged(nameof(IsEditorOpen));
        OnPropertyChanged(nameof(IsImportOpen));
    }

    partial void OnEditingIdChanged(int value)
    {
        // These derived properties depend on EditingId and are not refreshed by anything else.
        OnPropertyChanged(nameof(IsExisting));
        OnPropertyChanged(nameof(CanChooseKind));
        OnPropertyChanged(nameof(SaveText));
    }

    partial void OnIsRecurrenceChanged(bool value)
    {
        // Recurrence and open mode exclude each other: turning one on turns the other off, and
        // that change also runs its own handler, so the preview is refreshed for the final mode.
        if (value) IsOpenMode = false;
        OnPropertyChanged(nameof(IsSingleMode));
        UpdateSchedulePreview();
    }

    partial void OnIsOpenModeChanged(bool value)
    {
        if (value) IsRecurrence = false;
        OnPropertyChanged(nameof(IsSingleMode));
        UpdateSchedulePreview();
    }

    /// <summary>
    /// Every schedule field change recomputes the preview and the button texts.
    /// </summary>
    partial void OnSingleDateChanged(string value) => UpdateSchedulePreview();
    partial void OnSingleTimeChanged(string value) => UpdateSchedulePreview();
    partial void OnRecurrenceTimesChanged(string value) => UpdateSchedulePreview();
    partial void OnRecurrenceFromChanged(string value) => UpdateSchedulePreview();
    partial void OnRecurrenceToChanged(string value) => UpdateSchedulePreview();
    partial void OnToleranceChanged(string value) => UpdateSchedulePreview();
    partial void OnOpenFromChanged(string value) => UpdateSchedulePreview();
    partial void OnOpenToChanged(string value) => UpdateSchedulePreview();
    partial void OnOpenWindowStartChanged(string value) => UpdateSchedulePreview();
    partial void OnOpenWindowEndChanged(string value) => UpdateSchedulePreview();
    partial void OnOpenMinPerDayChanged(string value) => UpdateSchedulePreview();

    /// <summary>
    /// Rebuilds the input and filter lists, then loads the rows once at the end.
    /// </summary>
    public async Task LoadAsync()
    {
        _loading = true;
        // The selected input Id is kept so that the same filter can be restored after the lists
        // are rebuilt.
        int? previous = SelectedFilter?.Value;
        Inputs.Clear();
        FilterOptions.Clear();
        FilterOptions.Add(new Option<int?>(null, "Todas as entradas"));
        // Ordering by !IsActive puts active inputs first, because false sorts before true.
        foreach (var input in (await _inputs.GetAllAsync()).OrderBy(i => !i.IsActive))
        {
            Inputs.Add(input);
            FilterOptions.Add(new Option<int?>(input.Id, input.DisplayName));
        }
        HasInputs = Inputs.Count > 0;
        // When the previous input no longer exists, the first option, "Todas as entradas" with a
        // null value, is chosen.
        SelectedFilter = FilterOptions.FirstOrDefault(o => o.Value == previous) ?? FilterOptions[0];
        _loading = false;
        // Called explicitly because _loading suppressed the load that the filter change would have
        // started.
        await LoadRowsAsync();
    }

    private async Task LoadRowsAsync()
    {
        // The filter value is null for the "all inputs" option.
        var rows = await _spots.GetAllAsync(SelectedFilter?.Value);
        Rows.Clear();
        foreach (var row in rows) Rows.Add(new SpotRowViewModel(row));
        // With no inputs at all, the count text says so instead of showing a count of zero.
        CountText = HasInputs ? CountSummary(Rows.Count, Rows.Count(r => r.IsLiveRead)) : "Nenhuma entrada cadastrada";
    }

    /// <summary>
    /// Texto do contador: separa os spots gravados dos testemunhais.
    /// </summary>
    public static string CountSummary(int total, int liveReads)
    {
        // Examples: (0, 0) gives "Nenhum cadastrado", (3, 0) gives "3 spots cadastrados", and (5,
        // 2) gives "5 cadastrados · 3 spots e 2 testemunhais".
        if (total == 0) return "Nenhum cadastrado";
        int recorded = total - liveReads;
        if (liveReads == 0) return recorded == 1 ? "1 spot cadastrado" : $"{recorded} spots cadastrados";
        if (recorded == 0) return liveReads == 1 ? "1 testemunhal cadastrado" : $"{liveReads} testemunhais cadastrados";
        return $"{total} cadastrados · {recorded} {(recorded == 1 ? "spot" : "spots")} e {liveReads} {(liveReads == 1 ? "testemunhal" : "testemunhais")}";
    }

    [RelayCommand(CanExecute = nameof(HasInputs))]
    private void New()
    {
        // EditingId goes to zero first, so IsExisting is false when IsLiveRead is reset below.
        EditingId = 0;
        EditorTitle = "Novo spot";
        // Prefers the filtered input if it is active, otherwise the first active one; it can be
        // null when no input is active, which SaveAsync rejects.
        EditorInput = Inputs.FirstOrDefault(i => i.Id == SelectedFilter?.Value && i.IsActive)
            ?? Inputs.FirstOrDefault(i => i.IsActive);
        CanChangeInput = true;
        Name = Advertiser = Code = "";
        SourcePath = null;
        FileText = "Nenhum arquivo escolhido";
        Error = null;
        IsLiveRead = false;
        Script = LiveReadItems = "";
        LiveReadSeconds = "60";
        LiveReadTestSummary = LiveReadTestExcerpt = null;
        ScheduleDays.Clear();
        OpenPeriods.Clear();
        ScheduleTotals = "";
        // Resets every schedule field and the preview to the defaults for a blank spot.
        PrepareScheduleForm();
        Panel = "editor";
    }

    [RelayCommand]
    private async Task EditAsync(SpotRowViewModel row)
    {
        var s = row.Spot;
        // EditingId is set first so IsExisting is true before the kind is assigned; the kind
        // change may then swap the tolerance.
        EditingId = s.Id;
        EditorTitle = s.IsLiveRead ? "Editar testemunhal" : "Editar spot";
        EditorInput = Inputs.FirstOrDefault(i => i.Id == s.AudioInputId);
        // This is a first guess from the row; LoadChipsAsync sets the final value.
        CanChangeInput = row.ScheduledCount == 0;
        Code = s.Code;
        Name = s.Name;
        Advertiser = s.Advertiser;
        SourcePath = null;
        FileText = $"{s.OriginalFileName} · {row.Duration}";
        Error = null;
        IsLiveRead = s.IsLiveRead;
        // Items are stored with "\n" separators and shown with the platform's line break.
        LiveReadItems = (s.LiveReadItems ?? "").Replace("\n", Environment.NewLine);
        Script = s.Script ?? "";
        // The stored duration is rounded to whole seconds for the text box, so 59.6 becomes "60".
        LiveReadSeconds = Math.Round(s.DurationSeconds).ToString(CultureInfo.InvariantCulture);
        LiveReadTestSummary = LiveReadTestExcerpt = null;
        PrepareScheduleForm();
        await LoadChipsAsync();
        Panel = "editor";
    }

    /// <summary>
    /// Tour actions run only when no panel is open or when the tour itself opened the editor.
    /// </summary>
    public bool CanRunTourActions => _tourOpened || Panel is null;

    public Task RunTourActionAsync(string action)
    {
        // The first action opens a new-spot editor; without inputs NewCommand cannot run, and the
        // action is dropped.
        if (!_tourOpened)
        {
            if (!NewCommand.CanExecute(null)) return Task.CompletedTask;
            NewCommand.Execute(null);
            _tourOpened = true;
        }
        // Unknown action names are ignored.
        switch (action)
        {
            case "modo-avulso": IsSingleMode = true; break;
            case "modo-recorrencia": IsRecurrence = true; break;
            case "modo-indeterminado": IsOpenMode = true; break;
            case "tipo-gravado": IsLiveRead = false; break;
            case "tipo-testemunhal": IsLiveRead = true; break;
        }
        return Task.CompletedTask;
    }

    public void EndTour()
    {
        if (!_tourOpened) return;
        _tourOpened = false;
        // Only an editor that is still an unsaved new spot is closed; if it was saved meanwhile it
        // stays open.
        if (Panel == "editor" && !IsExisting) ClosePanel();
    }

    [RelayCommand]
    private void ClosePanel()
    {
        // Any preview still playing is stopped when the panel closes.
        _player.Stop();
        Panel = null;
    }

    /// <summary>
    /// Escolhe o arquivo de audio do spot, mostra a duracao e sugere nome e codigo a partir
    /// do nome do arquivo quando ainda estao vazios.
    /// </summary>
    [RelayCommand]
    private async Task ChooseFileAsync()
    {
        var dialog = new OpenFileDialog { Title = "Escolha o áudio do spot", Filter = JaltaBex.Audio.AudioDecoder.FileDialogFilter };
        if (dialog.ShowDialog() != true) return;

        IsBusy = true;
        Error = null;
        try
        {
            // The file is analyzed before SourcePath is set, so a file that fails analysis does
            // not replace the earlier choice.
            var info = await SpotService.AnalyzeAsync(dialog.FileName);
            SourcePath = dialog.FileName;
            // The duration is rounded and shown as m:ss, so 29.6 seconds shows as 0:30.
            FileText = $"{Path.GetFileName(dialog.FileName)} · {TimeSpan.FromSeconds(Math.Round(info.DurationSeconds)):m\\:ss}";
            // Name and code are suggested only when they are still blank, so values typed by hand
            // are kept.
            if (string.IsNullOrWhiteSpace(Name))
                Name = Path.GetFileNameWithoutExtension(dialog.FileName);
            if (string.IsNullOrWhiteSpace(Code))
                Code = RecordingPaths.ToFolderName(Path.GetFileNameWithoutExtension(dialog.FileName)).ToUpperInvariant();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task PreviewAsync(SpotRowViewModel? row)
    {
        try
        {
            // Live reads have no audio. A null row means the editor, where the newly chosen file
            // comes first and the saved file of the spot being edited second.
            if (row?.Spot.IsLiveRead == true || (row is null && IsLiveRead)) return;
            if (row is not null)
                await _player.ToggleAsync(Path.Combine((await _settings.GetAsync()).SpotsRoot, row.Spot.FileName));
            else if (SourcePath is not null)
                await _player.ToggleAsync(SourcePath);
            else if (EditingId != 0 && Rows.FirstOrDefault(r => r.Spot.Id == EditingId) is { } current)
                await _player.ToggleAsync(Path.Combine((await _settings.GetAsync()).SpotsRoot, current.Spot.FileName));
        }
        catch (AudioOutputException ex)
        {
            // Audio output errors appear inline in the editor and as a message box on the list.
            if (Panel == "editor") Error = ex.Message;
            else MessageBox.Show(ex.Message, "Saída de áudio", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Error = $"Não foi possível tocar o áudio: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The access check comes before any validation, so a denied user sees no form errors.
        if (!Access.AccessUi.Allow("spots.editar", "Salvar spot: " + Code)) return;
        Error = null;
        if (EditorInput is null) { Error = "Escolha a entrada (emissora) do spot."; return; }
        IsBusy = true;
        try
        {
            Spot spot;
            // For a new spot the whole form is validated before the spot is created, so a bad
            // schedule does not leave a spot behind; open mode takes precedence over the other
            // schedule fields.
            if (EditingId == 0)
            {
                if (!IsLiveRead && SourcePath is null) { Error = "Escolha o arquivo de áudio do spot."; return; }
                // The duration is checked early; on failure ParseLiveReadSeconds has already set
                // Error.
                if (IsLiveRead && ParseLiveReadSeconds() is not { } testimonialSeconds) return;
                ScheduleError = ScheduleMessage = null;
                // Os horarios sao validados antes de criar o spot; com o formulario vazio
                // o spot sai sem grade.
                var form = CurrentScheduleForm();
                IReadOnlyList<DateTime> times = [];
                OpenPeriod? period = null;
                int tolerance = 0;
                if (IsOpenMode)
                {
                    try { period = CurrentOpenForm().Parse(); }
                    catch (Exception ex) when (ex is FormatException or ArgumentException)
                    { ScheduleError = ex.Message; return; }
                }
                else if (!form.IsEmpty)
                {
                    try
                    {
                        tolerance = form.ParseTolerance();
                        times = form.Expand();
                        // Expand can yield nothing when no checked weekday falls in the date
                        // range, for example only Saturday checked for a Monday-to-Friday range.
                        if (times.Count == 0) throw new ArgumentException("Nenhum dos dias escolhidos cai dentro do período.");
                    }
                    catch (Exception ex) when (ex is FormatException or ArgumentException)
                    { ScheduleError = ex.Message; return; }
                }
                // The second ParseLiveReadSeconds call succeeds because the same text already
                // passed at the earlier check.
                spot = IsLiveRead
                    ? await _spots.SaveLiveReadAsync(null, EditorInput.Id, Code, Name, Advertiser,
                        LiveReadItems, Script, ParseLiveReadSeconds()!.Value)
                    : await _spots.CreateAsync(EditorInput.Id, Code, Name, Advertiser, SourcePath!);
                // From here on the editor is in edit mode, so a further save updates this spot
                // instead of creating another.
                EditingId = spot.Id;
                EditorTitle = IsLiveRead ? "Editar testemunhal" : "Editar spot";
                if (period is not null)
                {
                    await _opens.AddAsync(spot.Id, period);
                    ScheduleMessage = $"Spot cadastrado com período indeterminado em {EditorInput.Name}. As veiculações aparecem na grade 1 a 2 minutos depois de tocar.";
                }
                else if (times.Count == 0)
                {
                    ScheduleMessage = "Spot cadastrado. Agora adicione os horários de veiculação.";
                }
                else
                {
                    try
                    {
                        // Adding times can still fail after the spot exists; that case is reported
                        // separately, and the spot is kept.
                        var result = await _schedule.AddAsync(spot.Id, times, tolerance, form.Source);
                        ScheduleMessage = $"Spot cadastrado com {result.Created} horário(s) em {EditorInput.Name}.";
                        // The expanded times are compared with local DateTime.Now.
                        if (times.Any(t => t < DateTime.Now)) ScheduleMessage += " Horários no passado serão auditados com as gravações existentes.";
                        // Only the single-time field is cleared after the times are added.
                        SingleTime = "";
                    }
                    catch (Exception ex) when (ex is FormatException or ArgumentException)
                    {
                        ScheduleError = $"O spot foi cadastrado, mas os horários não: {ex.Message}";
                    }
                }
            }
            else
            {
                // Saving a spot that already exists does not touch its schedule; that is done
                // through AddScheduleAsync.
                if (IsLiveRead)
                {
                    if (ParseLiveReadSeconds() is not { } seconds) return;
                    await _spots.SaveLiveReadAsync(EditingId, EditorInput.Id, Code, Name, Advertiser,
                        LiveReadItems, Script, seconds);
                }
                else await _spots.UpdateAsync(EditingId, EditorInput.Id, Code, Name, Advertiser, SourcePath);
                ScheduleMessage = IsLiveRead ? "Testemunhal atualizado." : "Spot atualizado.";
            }
            // The chosen file has been consumed by the save, and the preview is stopped.
            SourcePath = null;
            _player.Stop();
            await LoadRowsAsync();
            // recarrega os horarios para mostrar os recem-cadastrados
            await LoadChipsAsync();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or InvalidDataException)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private double? ParseLiveReadSeconds()
    {
        // Parsed with pt-BR rules, so "90,5" is 90.5; the value must lie within SpotService's
        // minimum and maximum, both inclusive.
        if (double.TryParse(LiveReadSeconds, NumberStyles.Number, PtBr, out var seconds)
            && seconds is >= SpotService.MinLiveReadSeconds and <= SpotService.MaxLiveReadSeconds)
            return seconds;
        // On failure the allowed range goes into Error and null is returned, which callers use to
        // stop the save.
        Error = $"Informe a duração aproximada do testemunhal, de {SpotService.MinLiveReadSeconds:0} a {SpotService.MaxLiveReadSeconds:0} segundos.";
        return null;
    }

    [RelayCommand]
    private async Task DeleteAsync(SpotRowViewModel row)
    {
        // The deletion needs both access and an explicit Yes, with No as the default button.
        if (!Access.AccessUi.Allow("spots.editar", "Excluir spot: " + row.Spot.Code)) return;
        if (MessageBox.Show($"Remover o spot \"{row.Name}\" ({row.InputName}) e todos os horários pendentes dele?", "Remover spot",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        try
        {
            _player.Stop();
            await _spots.DeleteAsync(row.Spot.Id);
            // If the deleted spot is open in the editor, the editor is closed.
            if (EditingId == row.Spot.Id) Panel = null;
            await LoadRowsAsync();
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(ex.Message, "Remover spot", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    // --- Horarios de veiculacao do spot -------------------------------------------------

    public bool IsSingleMode
    {
        // This is not stored; it is true when neither of the other two modes is on.
        get => !IsRecurrence && !IsOpenMode;
        set
        {
            // Setting it to false is ignored; setting it to true clears both other modes.
            if (!value) return;
            IsRecurrence = false;
            IsOpenMode = false;
        }
    }

    /// <summary>
    /// Existing spots always show the plain label; for a new spot the label depends on the mode and
    /// on whether the form is empty.
    /// </summary>
    public string SaveText
    {
        get
        {
            if (IsExisting) return "Salvar spot";
            if (IsOpenMode) return "Salvar spot e período";
            return CurrentScheduleForm().IsEmpty ? "Salvar spot" : "Salvar spot e horários";
        }
    }

    public string AddScheduleText => IsOpenMode ? "Adicionar período" : "Adicionar horários";

    private void PrepareScheduleForm()
    {
        // The handlers make checking or unchecking a weekday refresh the preview, like the text
        // fields do.
        if (!_daysHooked)
        {
            foreach (var day in Days)
                day.PropertyChanged += (_, _) => UpdateSchedulePreview();
            _daysHooked = true;
        }
        var today = DateTime.Today;
        SingleDate = today.ToString("dd/MM/yyyy", PtBr);
        SingleTime = "";
        RecurrenceFrom = today.ToString("dd/MM/yyyy", PtBr);
        // Recurrence and open periods default to the range from today to today plus 30 days.
        RecurrenceTo = today.AddDays(30).ToString("dd/MM/yyyy", PtBr);
        RecurrenceTimes = "";
        OpenFrom = today.ToString("dd/MM/yyyy", PtBr);
        OpenTo = today.AddDays(30).ToString("dd/MM/yyyy", PtBr);
        OpenWindowStart = OpenWindowEnd = OpenMinPerDay = "";
        // DayOfWeek runs from Sunday = 0 to Saturday = 6, so the range 1..5 checks Monday to
        // Friday.
        foreach (var day in Days) day.IsChecked = day.Day is >= DayOfWeek.Monday and <= DayOfWeek.Friday;
        ScheduleError = ScheduleMessage = null;
        UpdateSchedulePreview();
    }

    /// <summary>
    /// Built fresh on each call from the current fields and the checked weekdays.
    /// </summary>
    private ScheduleForm CurrentScheduleForm() => new(IsRecurrence, SingleDate, SingleTime,
        Days.Where(d => d.IsChecked).Select(d => d.Day).ToList(),
        RecurrenceTimes, RecurrenceFrom, RecurrenceTo, Tolerance);

    private OpenScheduleForm CurrentOpenForm() => new(OpenFrom, OpenTo, OpenWindowStart, OpenWindowEnd, OpenMinPerDay);

    /// <summary>Da vida ao formulario: mostra o que sera criado antes de clicar em Adicionar.</summary>
    private void UpdateSchedulePreview()
    {
        (SchedulePreview, SchedulePreviewIsError) = IsOpenMode
            ? CurrentOpenForm().Preview()
            : CurrentScheduleForm().Preview();
        // Both labels depend on the mode and on the form contents, so they are re-raised with each
        // preview.
        OnPropertyChanged(nameof(SaveText));
        OnPropertyChanged(nameof(AddScheduleText));
    }

    /// <summary>
    /// True while the tour has opened the editor; it lets tour actions keep running with the panel
    /// open.
    /// </summary>
    private bool _tourOpened;

    private async Task LoadChipsAsync()
    {
        ScheduleDays.Clear();
        OpenPeriods.Clear();
        ScheduleTotals = "";
        // A spot not yet saved has no schedule, so the lists stay empty.
        if (EditingId == 0) return;
        foreach (var open in await _opens.GetForSpotAsync(EditingId))
            OpenPeriods.Add(new OpenPeriodViewModel(open));
        // Fetches up to MaxChips items, starting from yesterday's local midnight converted to UTC.
        var items = await _schedule.GetForSpotAsync(EditingId, DateTime.Today.AddDays(-1).ToUniversalTime(), MaxChips);
        var now = DateTime.UtcNow;
        // Chips are grouped by local date, so a UTC time after midnight lands on the local day it
        // airs.
        foreach (var day in items.GroupBy(i => DateOnly.FromDateTime(i.ScheduledUtc.ToLocalTime())))
        {
            ScheduleDays.Add(new ScheduleDayViewModel(
                day.Key, day.Select(i => new ScheduleChipViewModel(i, now)).ToList()));
        }
        if (items.Count > 0)
        {
            // When the limit is reached the text says only the first MaxChips are shown, since
            // more may exist.
            ScheduleTotals = $"{(items.Count >= MaxChips ? $"Mostrando os primeiros {MaxChips} horários" : $"{items.Count} horário(s)")} em {ScheduleDays.Count} dia(s)";
        }
        // A entrada so pode mudar enquanto o spot nao tem horarios nem periodos.
        CanChangeInput = items.Count == 0 && OpenPeriods.Count == 0 &&
                         (Rows.FirstOrDefault(r => r.Spot.Id == EditingId)?.ScheduledCount ?? 0) == 0;
    }

    [RelayCommand]
    private async Task RemoveScheduleDayAsync(ScheduleDayViewModel day)
    {
        if (!Access.AccessUi.Allow("spots.editar", "Remover horários do dia")) return;
        ScheduleMessage = ScheduleError = null;
        // Only chips that can be deleted are counted in the question; audited ones are mentioned
        // separately as staying.
        var pending = day.Chips.Count(c => c.CanDelete);
        var answer = MessageBox.Show(
            $"Remover os {pending} horário(s) de {day.Title.ToLower(PtBr)} deste spot?" +
            (day.AuditedCount > 0
                ? $"\n\nOs {day.AuditedCount} já auditado(s) ficam (são o histórico da veiculação)."
                : ""),
            "Remover horários do dia", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes) return;
        // The service reports how many were deleted and how many were kept, and both counts go
        // into the message.
        var result = await _schedule.DeleteSpotDayAsync(EditingId, day.Day);
        ScheduleMessage = $"{result.Deleted} horário(s) removido(s) de {day.Title.ToLower(PtBr)}" +
            (result.Kept > 0 ? $"; {result.Kept} auditado(s) mantido(s)." : ".");
        await LoadRowsAsync();
        await LoadChipsAsync();
    }

    [RelayCommand]
    private async Task AddScheduleAsync()
    {
        if (!Access.AccessUi.Allow("spots.editar", "Adicionar horários ao spot")) return;
        ScheduleError = ScheduleMessage = null;
        // In open mode the button adds a period instead of times.
        if (IsOpenMode) { await AddOpenPeriodAsync(); return; }
        try
        {
            var form = CurrentScheduleForm();
            int tolerance = form.ParseTolerance();
            IReadOnlyList<DateTime> times = form.Expand();
            var result = await _schedule.AddAsync(EditingId, times, tolerance, form.Source);
            // Skipped counts times that already existed for this spot, which are not added twice.
            ScheduleMessage = result.Skipped == 0
                ? $"{result.Created} horário(s) adicionado(s) em {EditorInput?.Name}."
                : $"{result.Created} horário(s) adicionado(s) em {EditorInput?.Name}; {result.Skipped} já existia(m).";
            // The past-times note is added after the count text.
            if (times.Any(t => t < DateTime.Now))
                ScheduleMessage += " Horários no passado serão auditados com as gravações existentes.";
            SingleTime = "";
            await LoadRowsAsync();
            await LoadChipsAsync();
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            ScheduleError = ex.Message;
        }
    }

    /// <summary>
    /// Adiciona um periodo indeterminado; se ele comeca no passado, os dias anteriores sao
    /// varridos nas gravacoes existentes.
    /// </summary>
    private async Task AddOpenPeriodAsync()
    {
        try
        {
            // Parse errors surface as FormatException or ArgumentException and become the schedule
            // error.
            var period = CurrentOpenForm().Parse();
            await _opens.AddAsync(EditingId, period);
            // The message depends on whether the period starts before today.
            ScheduleMessage = $"Período indeterminado adicionado em {EditorInput?.Name}. " +
                (period.From < DateOnly.FromDateTime(DateTime.Today)
                    ? "Os dias passados são varridos nas gravações existentes (pode levar alguns minutos)."
                    : "As veiculações aparecem na grade 1 a 2 minutos depois de tocar.");
            await LoadRowsAsync();
            await LoadChipsAsync();
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            ScheduleError = ex.Message;
        }
    }

    [RelayCommand]
    private async Task RemoveOpenPeriodAsync(OpenPeriodViewModel period)
    {
        if (!Access.AccessUi.Allow("spots.editar", "Remover período indeterminado")) return;
        ScheduleMessage = ScheduleError = null;
        if (MessageBox.Show(
                $"Remover o período indeterminado {period.Text}?\n\nAs veiculações já encontradas ficam na grade (são o histórico da auditoria).",
                "Remover período", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            != MessageBoxResult.Yes) return;
        // No error handling here; only the period record is deleted, and found airings stay.
        await _opens.DeleteAsync(period.Open.Id);
        ScheduleMessage = "Período indeterminado removido.";
        await LoadRowsAsync();
        await LoadChipsAsync();
    }

    [RelayCommand]
    private async Task RemoveScheduleAsync(ScheduleChipViewModel chip)
    {
        if (!Access.AccessUi.Allow("spots.editar", "Remover horário do spot")) return;
        try
        {
            // The service can refuse with InvalidOperationException, which is shown as the
            // schedule error.
            await _schedule.DeleteAsync(chip.Item.Id);
            await LoadRowsAsync();
            await LoadChipsAsync();
        }
        catch (InvalidOperationException ex)
        {
            ScheduleError = ex.Message;
        }
    }

    // --- Importacao da grade vinda do fornecedor ----------------------------------------

    [RelayCommand]
    private async Task ImportAsync()
    {
        if (!Access.AccessUi.Allow("spots.editar", "Importar JSON de spots e grade")) return;
        var dialog = new OpenFileDialog { Title = "Importar grade (JSON)", Filter = "JSON|*.json|Todos os arquivos|*.*" };
        if (dialog.ShowDialog() != true) return;

        // The import panel opens before the work starts, so the file name and a progress title
        // show while it runs.
        _player.Stop();
        IsBusy = true;
        ImportErrors.Clear();
        ImportTitle = "Importando…";
        ImportSummary = Path.GetFileName(dialog.FileName);
        ImportFailed = false;
        Panel = "import";
        try
        {
            var report = await _importer.ImportAsync(dialog.FileName);
            // A report that is not successful lists every error, and its title says nothing was
            // imported.
            ImportFailed = !report.Success;
            if (report.Success)
            {
                ImportTitle = "Importação concluída";
                ImportSummary = $"{report.SpotsCreated} spot(s) novo(s), {report.SpotsUpdated} atualizado(s). " +
                                $"{report.ScheduleCreated} horário(s) criado(s)" +
                                (report.ScheduleSkipped > 0 ? $", {report.ScheduleSkipped} já existia(m)." : ".") +
                                (report.PeriodsCreated > 0 ? $" {report.PeriodsCreated} período(s) indeterminado(s)." : "");
            }
            else
            {
                ImportTitle = "Nada foi importado";
                ImportSummary = $"O arquivo tem {report.Errors.Count} problema(s). Corrija e importe de novo.";
                foreach (var error in report.Errors) ImportErrors.Add(error);
            }
            // Rows are reloaded after any report, successful or not.
            await LoadRowsAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // File and operation errors end the import with the message in the summary instead of
            // the list.
            ImportFailed = true;
            ImportTitle = "Nada foi importado";
            ImportSummary = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
