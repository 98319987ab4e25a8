/*
 * Exports a chosen stretch of one input's recorded audio to an MP3, and can also write a joined
 * video file and a seal file next to it. The range comes from four pt-BR text fields. Editing the
 * input, the range, the bitrate or the folder restarts a 400 ms debounce. When it fires,
 * AnalyzeAsync parses the range, asks AudioExportService for a plan (coverage, gaps and size),
 * looks for video, starts the waveform and thumbnail preview and proposes a file name. LoadAsync
 * fills the inputs, the folder, a default range and the calendar, and PrefillAsync runs it and
 * then overrides the range and the name. Version counters and cancellation sources drop async
 * results that a newer request has replaced.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using JaltaBex.App.Access;
using JaltaBex.App.Controls;
using JaltaBex.App.Integrity;
using JaltaBex.Audio;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace JaltaBex.App.ViewModels;

/// <summary>Exportar um trecho de áudio de uma entrada, num intervalo livre, para um MP3.</summary>
public partial class ExportViewModel : ObservableObject, IPageLoad
{
    private readonly AudioExportService _export;
    private readonly InputService _inputs;
    private readonly SettingsService _settings;
    private readonly PlayerViewModel _player;
    private readonly IntegrityVerifier _verifier;
    private readonly ExportSeal _exportSeal;
    private readonly VideoClipService _videos;
    private readonly MediaPreviewService _preview;
    /// <summary>
    /// Schedule restarts this timer on every edit, so the analysis runs only after 400 ms with no
    /// further change.
    /// </summary>
    private readonly DispatcherTimer _debounce;
    /// <summary>
    /// Becomes true once the name is set by hand or by PrefillAsync; from then on AnalyzeAsync no
    /// longer replaces FileName with the generated default.
    /// </summary>
    private bool _nameEdited;
    /// <summary>
    /// Raised around FileName writes made by code, so that OnFileNameChanged does not take them for
    /// user edits.
    /// </summary>
    private bool _settingName;
    /// <summary>
    /// Non-null only while ExportAsync runs; CancelExport signals it, and ExportAsync's finally
    /// block disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _exportCts;
    /// <summary>
    /// Each LoadPreviewAsync cancels the previous source before it creates its own, so a slow
    /// earlier preview cannot overwrite a newer one.
    /// </summary>
    private CancellationTokenSource? _previewCts;

    /// <summary>
    /// All parsing and display formats use this culture, so dates read as dd/MM/yyyy and month
    /// names are in Portuguese.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Holds every input from InputService; Inputs shows the same items reordered.
    /// </summary>
    private List<AudioInput> _allInputs = [];

    public ExportViewModel(AudioExportService export, InputService inputs, SettingsService settings,
        PlayerViewModel player, IntegrityVerifier verifier, ExportSeal exportSeal,
        VideoClipService videos, MediaPreviewService preview)
    {
        _preview = preview;
        _videos = videos;
        _verifier = verifier;
        _exportSeal = exportSeal;
        _export = export;
        _inputs = inputs;
        _settings = settings;
        _player = player;
        // The tick handler stops the timer before analysing, so each burst of edits produces a
        // single AnalyzeAsync run.
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _debounce.Tick += async (_, _) => { _debounce.Stop(); await AnalyzeAsync(); };
    }

    /// <summary>
    /// Can be called again on each page visit; the folder and the range are filled only when empty,
    /// so values the user typed survive reloads.
    /// </summary>
    public async Task LoadAsync()
    {
        _allInputs = await _inputs.GetAllAsync();
        var selectedId = SelectedInput?.Id;
        Inputs.Clear();
        // Sorting on !IsActive puts active inputs first, because false sorts before true; OrderBy
        // is stable, so each group keeps its stored order.
        foreach (var input in _allInputs.OrderBy(i => !i.IsActive))
            Inputs.Add(input);
        // Keeps the previous selection by Id, or falls back to the first input; with no inputs at
        // all, SelectedInput becomes null.
        SelectedInput = Inputs.FirstOrDefault(i => i.Id == selectedId) ?? Inputs.FirstOrDefault();

        if (string.IsNullOrEmpty(DestinationFolder))
        {
            var settings = await _settings.GetAsync();
            DestinationFolder = settings.ExportsRoot;
        }

        if (string.IsNullOrEmpty(StartDate))
        {
            // The default range is the 15 minutes that end at the start of the current minute: at
            // 14:37:42 it becomes 14:22:00 to 14:37:00.
            var now = SegmentClockMinute(DateTime.Now);
            SetRange(now.AddMinutes(-15), now);
        }

        // "00:00" only fills the time slot so that the date alone can be parsed; the calendar
        // opens on the month of the start date.
        if (TryParse(StartDate, "00:00", out var anchor))
            _calendarMonth = new DateTime(anchor.Year, anchor.Month, 1);
        await RefreshCalendarAsync();
    }

    /// <summary>Já entra com o intervalo preenchido (a partir da busca).</summary>
    public async Task PrefillAsync(int inputId, DateTime startUtc, DateTime endUtc, string baseName)
    {
        // LoadAsync runs first so the inputs and defaults exist, and the values passed in then
        // override them.
        await LoadAsync();
        SelectedInput = Inputs.FirstOrDefault(i => i.Id == inputId) ?? SelectedInput;
        // The range arrives in UTC, but the text fields are local time.
        SetRange(startUtc.ToLocalTime(), endUtc.ToLocalTime());
        // _settingName keeps this write from counting as an edit, and setting _nameEdited
        // afterwards stops the analysis that the range change triggered from replacing the name.
        _settingName = true;
        FileName = baseName + ".mp3";
        _settingName = false;
        _nameEdited = true;
    }

    /// <summary>
    /// Each of the four writes fires its change hook and Schedule, but the debounce turns them into
    /// one analysis.
    /// </summary>
    private void SetRange(DateTime startLocal, DateTime endLocal)
    {
        StartDate = startLocal.ToString("dd/MM/yyyy", PtBr);
        StartTime = startLocal.ToString("HH:mm:ss", PtBr);
        EndDate = endLocal.ToString("dd/MM/yyyy", PtBr);
        EndTime = endLocal.ToString("HH:mm:ss", PtBr);
    }

    /// <summary>Início do minuto (relógio).</summary>
    private static DateTime SegmentClockMinute(DateTime t) => new(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0, t.Kind);

    public ObservableCollection<AudioInput> Inputs { get; } = [];

    /// <summary>
    /// Labels read like "64 kbps"; the values come from RecordingFormat.BitratesKbps.
    /// </summary>
    public IReadOnlyList<Option<int>> Bitrates { get; } =
        RecordingFormat.BitratesKbps.Select(b => new Option<int>(b, b + " kbps")).ToList();

    [ObservableProperty] private AudioInput? _selectedInput;
    [ObservableProperty] private string _startDate = "";
    [ObservableProperty] private string _startTime = "";
    [ObservableProperty] private string _endDate = "";
    [ObservableProperty] private string _endTime = "";
    /// <summary>
    /// AnalyzeAsync refuses any bitrate that RecordingFormat.IsValid rejects for the input's sample
    /// rate.
    /// </summary>
    [ObservableProperty] private int _bitrateKbps = 64;
    [ObservableProperty] private string _destinationFolder = "";
    [ObservableProperty] private string _fileName = "";

    /// <summary>
    /// Recorded stretches as fractions of the requested range: in a 600 s range, a recording from
    /// 60 s to 300 s becomes (0.1, 0.5).
    /// </summary>
    [ObservableProperty] private IReadOnlyList<(double From, double To)>? _coverage;
    [ObservableProperty] private string _coverageText = "";
    [ObservableProperty] private string _gapsText = "";
    [ObservableProperty] private string _sizeText = "";
    /// <summary>
    /// Reset at the start of every analysis and set only after a plan has been built.
    /// </summary>
    [ObservableProperty] private bool _hasPlan;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _warning;
    [ObservableProperty] private bool _isExporting;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string? _doneMessage;
    [ObservableProperty] private string? _lastExportPath;
    /// <summary>
    /// Set by AnalyzeAsync when video parts exist in the range; video goes into the export only
    /// when this and IncludeVideo are both true.
    /// </summary>
    [ObservableProperty] private bool _hasVideo;
    [ObservableProperty] private bool _includeVideo = true;
    [ObservableProperty] private string _videoText = "";

    /// <summary>Integridade do que é exportado: confronta cada pedaço com o selo.</summary>
    public ObservableCollection<string> IntegrityProblems { get; } = [];
    /// <summary>
    /// The span last sent to LoadPreviewAsync; SelectRange turns timeline fractions back into times
    /// with these bounds.
    /// </summary>
    [ObservableProperty] private DateTime _previewStartUtc;
    [ObservableProperty] private DateTime _previewEndUtc;
    [ObservableProperty] private float[]? _wavePeaks;
    [ObservableProperty] private string _waveCaption = "";
    [ObservableProperty] private IReadOnlyList<ThumbnailAt>? _thumbnails;
    [ObservableProperty] private bool _hasThumbnails;
    [ObservableProperty] private string _thumbnailCaption = "";
    /// <summary>
    /// Five labels placed at 0, 1/4, 1/2, 3/4 and the end of the previewed span.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<string> _axisLabels = ["", "", "", "", ""];
    [ObservableProperty] private double _hoverFraction = -1;
    [ObservableProperty] private double _selectionFrom = -1;
    [ObservableProperty] private double _selectionTo = -1;

    /// <summary>
    /// Number of peak values requested for the waveform.
    /// </summary>
    private const int WaveBuckets = 800;
    /// <summary>
    /// Pre-listening plays at most this much from the start of the range.
    /// </summary>
    private static readonly TimeSpan MaxPreview = TimeSpan.FromMinutes(10);

    public ObservableCollection<CalendarDay> CalendarDays { get; } = [];
    [ObservableProperty] private string _calendarTitle = "";
    /// <summary>
    /// Always the first day of the shown month.
    /// </summary>
    private DateTime _calendarMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    /// <summary>
    /// Each RefreshCalendarAsync takes a new number, and a refresh whose number is no longer
    /// current discards its result.
    /// </summary>
    private int _calendarVersion;

    [RelayCommand(CanExecute = nameof(CanVerify))]
    private async Task VerifyIntegrityAsync()
    {
        // TryGetRange has already set Error when the range is invalid, so the check just stops.
        if (SelectedInput is null || !TryGetRange(out var start, out var end)) return;

        IsVerifying = true;
        VerifyProgress = 0;
        IntegrityResult = null;
        IntegrityProblems.Clear();
        try
        {
            // The verifier's progress is multiplied by 100, so a report of 0.25 shows as 25.
            var report = await _verifier.VerifyAsync(SelectedInput.Id, start, end,
                new Progress<double>(p => VerifyProgress = p * 100));

            // A pass needs at least one sealed file as well as an intact report; a range with
            // nothing sealed is never marked OK.
            IntegrityOk = report.IsIntact && report.Sealed > 0;
            var tail = $"{report.Sealed} de {report.Minutes} arquivo(s) de áudio lacrado(s) · {report.FilesChecked} conferido(s)"
                     + (report.FilesExpired > 0 ? $" · {report.FilesExpired} já apagado(s) pela retenção (registro conferido)" : "")
                     + $" · {report.DaysAnchored} dia(s) ancorado(s)"
                     + (report.DaysPending > 0 ? $", {report.DaysPending} aguardando âncora" : "")
                     + (report.DaysStamped > 0 ? $" · {report.DaysStamped} com carimbo de tempo" : "");
            // There are three outcomes: nothing sealed, intact, or a count of problems. The shared
            // tail gives the counts and adds optional parts only when they are non-zero.
            IntegrityResult = report.Sealed == 0
                ? "Nenhum minuto lacrado neste período (gravações anteriores ao lacre ou sem gravação)."
                : report.IsIntact
                    ? $"Íntegro: nada foi alterado. {tail}."
                    : $"Atenção: {report.Problems.Count} problema(s) encontrado(s). {tail}.";
            foreach (var p in report.Problems) IntegrityProblems.Add(p);
            // Any notes from the report are appended to the result sentence.
            if (report.Notes is { Count: > 0 } notes)
                IntegrityResult += " " + string.Join(" ", notes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only these three exception types become a message; any other propagates.
            IntegrityOk = false;
            IntegrityResult = "Não foi possível conferir: " + ex.Message;
        }
        finally { IsVerifying = false; }
    }
    /// <summary>
    /// The command is re-evaluated whenever IsVerifying changes, so the button is disabled during a
    /// check and enabled again afterwards.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(VerifyIntegrityCommand))]
    [ObservableProperty] private bool _isVerifying;
    [ObservableProperty] private double _verifyProgress;
    [ObservableProperty] private string? _integrityResult;
    [ObservableProperty] private bool _integrityOk;
    private bool CanVerify() => !IsVerifying;

    private bool ExportsVideo => HasVideo && IncludeVideo;
    /// <summary>
    /// Toggling video re-fits the name's extension at once.
    /// </summary>
    partial void OnIncludeVideoChanged(bool value) => ApplyExtension();

    /// <summary>
    /// With video the name carries no extension, because export adds .mp3 for the audio and .ts for
    /// the video; without video it ends in .mp3. For example, "aula.mp3" becomes "aula" when video
    /// is included and goes back to "aula.mp3" when it is not.
    /// </summary>
    private void ApplyExtension()
    {
        var name = FileName.Trim();
        // An empty name is left for ExportAsync to reject.
        if (name.Length == 0) return;
        var stem = name.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
        var expected = ExportsVideo ? stem : stem + ".mp3";
        // No write happens when the name already fits, which avoids a needless change
        // notification.
        if (expected == FileName) return;
        // Marked as a code write so the name is not treated as user-edited.
        _settingName = true;
        FileName = expected;
        _settingName = false;
    }

    /// <summary>
    /// Maps a timeline selection, given as fractions of the previewed span, onto the range fields.
    /// </summary>
    [RelayCommand]
    private void SelectRange(TimelineRange range)
    {
        if (range is null || PreviewEndUtc <= PreviewStartUtc) return;
        var total = PreviewEndUtc - PreviewStartUtc;
        var a = PreviewStartUtc + TimeSpan.FromTicks((long)(total.Ticks * range.From));
        var b = PreviewStartUtc + TimeSpan.FromTicks((long)(total.Ticks * range.To));
        // The start rounds down and the end rounds up to whole seconds: 10:00:05.7 to 10:00:07.2
        // becomes 10:00:05 to 10:00:08, and an end already on a whole second stays as it is,
        // because the modulo gives 0.
        a = new DateTime(a.Ticks - a.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        b = new DateTime(b.Ticks + (TimeSpan.TicksPerSecond - b.Ticks % TimeSpan.TicksPerSecond) % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        // An empty or reversed selection still yields a one-second range.
        if (b <= a) b = a.AddSeconds(1);
        // Changing the fields schedules a new analysis, which reloads the preview for the narrower
        // range.
        SetRange(a.ToLocalTime(), b.ToLocalTime());
    }

    private async Task LoadPreviewAsync(AudioInput input, DateTime start, DateTime end, bool withVideo)
    {
        // Cancels the earlier preview before this one starts.
        _previewCts?.Cancel();
        var cts = _previewCts = new CancellationTokenSource();
        var ct = cts.Token;

        PreviewStartUtc = start;
        PreviewEndUtc = end;
        var s = start.ToLocalTime();
        var e = end.ToLocalTime();
        // On a single day the labels show HH:mm:ss; across days they show dd/MM HH:mm.
        var sameDay = s.Date == e.Date;
        AxisLabels = Enumerable.Range(0, 5)
                               .Select(i =>
                               {
                                   // For a 10-minute span starting at 14:00, i = 1 gives 14:02:30.
                                   var t = start + (end - start) * (i / 4d);
                                   return t.ToLocalTime().ToString(sameDay ? "HH:mm:ss" : "dd/MM HH:mm", PtBr);
                               })
                               .ToList();

        WaveCaption = "lendo o áudio…";
        try
        {
            if (withVideo)
            {
                var thumbs = await _preview.ThumbnailsAsync(input, start, end, ct);
                // A newer preview started while this one waited, so its results win and this one
                // returns without touching anything.
                if (ct.IsCancellationRequested) return;
                Thumbnails = thumbs;
                HasThumbnails = thumbs.Count > 0;
                ThumbnailCaption = HasThumbnails ? $"{thumbs.Count} miniatura(s) no período" : "";
            }
            else
            {
                Thumbnails = null;
                HasThumbnails = false;
                ThumbnailCaption = "";
            }

            // When sampled is true, the waveform was built from a sample of minutes spread over
            // the span, and the caption says so.
            var (peaks, sampled) = await _preview.WaveformAsync(input.Id, start, end, WaveBuckets, ct);
            if (ct.IsCancellationRequested) return;
            WavePeaks = peaks;
            WaveCaption = sampled ? $"amostra: {MediaPreviewService.SampledMinutes} minutos espalhados pelo período" : "";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // A failure is reported only if this preview is still the current one.
            if (!ct.IsCancellationRequested) WaveCaption = "não foi possível ler o áudio: " + ex.Message;
        }
    }

    [RelayCommand] private Task PreviousMonthAsync() => ShowMonthAsync(_calendarMonth.AddMonths(-1));
    [RelayCommand] private Task NextMonthAsync() => ShowMonthAsync(_calendarMonth.AddMonths(1));

    [RelayCommand]
    private void PickDay(CalendarDay? day)
    {
        // Padding cells, which have no date, and days with no media are ignored. Both dates become
        // that day and the times are left unchanged.
        if (day?.Date is not { } date || day.Media == DayMedia.Missing) return;
        var text = date.ToString("dd/MM/yyyy", PtBr);
        StartDate = text;
        EndDate = text;
    }

    private Task ShowMonthAsync(DateTime month)
    {
        // Normalises to the first day so that comparisons by year and month, and the grid offset,
        // stay correct.
        _calendarMonth = new DateTime(month.Year, month.Month, 1);
        return RefreshCalendarAsync();
    }

    private async Task RefreshCalendarAsync()
    {
        // The number is captured before the await and checked after it.
        var version = ++_calendarVersion;
        var month = _calendarMonth;
        CalendarTitle = PtBr.DateTimeFormat.GetMonthName(month.Month) + " " + month.Year;

        if (SelectedInput is null)
        {
            CalendarDays.Clear();
            return;
        }

        // Entry i is taken as day i + 1 of the month; today's date is passed in along with the
        // month.
        var media = await _export.MonthMediaAsync(SelectedInput.Id, month.Year, month.Month, DateTime.Today);
        if (version != _calendarVersion) return; // outro mês/entrada foi pedido enquanto consultava

        CalendarDays.Clear();
        // DayOfWeek counts Sunday as 0, so a month that starts on a Wednesday gets three empty
        // cells.
        for (var i = 0; i < (int)month.DayOfWeek; i++) // completa a primeira linha da grade (domingo primeiro)
            CalendarDays.Add(new CalendarDay(null, DayMedia.Missing, false));
        for (var i = 0; i < media.Count; i++)
        {
            var date = month.AddDays(i);
            // Each date is at midnight, so comparing it with DateTime.Today finds today's cell.
            CalendarDays.Add(new CalendarDay(date, media[i], date == DateTime.Today));
        }
        // Re-applies the range highlight to the cells just built.
        UpdateCalendarSelection();
    }

    /// <summary>Destaca no calendário os dias do intervalo de exportação.</summary>
    private void UpdateCalendarSelection()
    {
        // Only the dates matter here; if either one fails to parse, nothing is highlighted.
        var hasStart = TryParse(StartDate, "00:00", out var start);
        var hasEnd = TryParse(EndDate, "00:00", out var end);
        foreach (var day in CalendarDays)
            day.IsSelected = hasStart && hasEnd && day.Date is { } d && d >= start.Date && d <= end.Date;
    }

    /// <summary>Quando o início cai noutro mês, o calendário acompanha.</summary>
    private void FollowStartMonth()
    {
        // Switches months only when the start date falls outside the shown month; the month load
        // is started without being awaited.
        if (!TryParse(StartDate, "00:00", out var start)) { UpdateCalendarSelection(); return; }
        if (start.Year == _calendarMonth.Year && start.Month == _calendarMonth.Month) UpdateCalendarSelection();
        else ShowMonthAsync(start);
    }

    [RelayCommand]
    private void ChooseFolder()
    {
        // The dialog opens in the current folder only when that folder exists.
        var dialog = new OpenFolderDialog
        {
            Title = "Pasta de destino",
            InitialDirectory = Directory.Exists(DestinationFolder) ? DestinationFolder : null,
        };
        if (dialog.ShowDialog() == true) DestinationFolder = dialog.FolderName;
    }

    [RelayCommand]
    private async Task PreviewAsync()
    {
        if (SelectedInput is null || !TryGetRange(out var start, out var end)) return;
        // The preview is capped: a 25-minute range plays only its first 10 minutes.
        if (end - start > MaxPreview) end = start + MaxPreview;
        await _player.LoadRecordingAsync(SelectedInput.Name,
            $"Pré-escuta · {start.ToLocalTime():dd/MM HH:mm:ss}", SelectedInput.Id, start, end);
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        // Stops unless AccessUi.Allow grants this permission key.
        if (!AccessUi.Allow("exportar.arquivos", "Exportar mídia")) return;
        if (SelectedInput is null || !TryGetRange(out var start, out var end)) return;

        var name = FileName.Trim();
        // The name is trimmed and then rejected if it is empty or contains any character Windows
        // forbids in file names.
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            Error = "Nome de arquivo inválido.";
            return;
        }
        // A video-mode name such as "aula" becomes "aula.mp3" here, and the video later goes to
        // "aula.ts".
        if (!name.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase)) name += ".mp3";
        var path = Path.Combine(DestinationFolder, name);

        // Sobrescrever é destrutivo, então pergunta.
        var existingFile = ExportsVideo && File.Exists(Path.ChangeExtension(path, ".ts"))
            ? Path.ChangeExtension(path, ".ts")
            : File.Exists(path) ? name : null;
        // When video would be exported and a .ts already exists, that is the file asked about;
        // otherwise an existing MP3 is. Any answer other than Yes cancels the export.
        if (existingFile is not null &&
            MessageBox.Show($"\"{Path.GetFileName(existingFile)}\" já existe. Substituir?",
                "Exportar mídia", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        Error = null;
        DoneMessage = null;
        IsExporting = true;
        Progress = 0;
        // ExportAsync's finally block disposes this source after each run.
        _exportCts = new CancellationTokenSource();

        try
        {
            await _export.ExportAsync(SelectedInput, start, end, path, BitrateKbps,
                new Progress<double>(p => Progress = p), _exportCts.Token);
            LastExportPath = path;
            // Sizes are shown in decimal megabytes with one decimal, so 3 450 000 bytes reads as
            // 3.5 MB.
            DoneMessage = $"Exportado: {name} ({new FileInfo(path).Length / 1e6:N1} MB)";

            string? videoPath = null;
            // Video is handled after the audio, with the same token; if no parts are found, no .ts
            // is written.
            if (HasVideo && IncludeVideo)
            {
                var videoParts = await _videos.GetPartsAsync(SelectedInput.Id, start, end, _exportCts.Token);
                if (videoParts.Count > 0)
                {
                    videoPath = Path.ChangeExtension(path, ".ts");
                    await VideoClipService.JoinAsync(videoParts, videoPath, start, end, _exportCts.Token);
                    DoneMessage += $" · vídeo: {Path.GetFileName(videoPath)} ({new FileInfo(videoPath).Length / 1e6:N1} MB)";
                }
            }

            // O lacre junto do arquivo: um MP3 sozinho não prova nada sobre a gravação de onde veio.
            var (sealPath, signed, eligible, videoSigned, videoEligible, stamped, proofs) =
                await _exportSeal.WriteAsync(SelectedInput, start, end, path, exportedVideo: videoPath);
            // Video counts are mentioned only when some video files were eligible for sealing.
            var videoDesc = videoEligible > 0 ? $" e {videoSigned} de {videoEligible} de vídeo" : "";
            // The seal summary appears when any audio or video file was signed; otherwise the
            // message says there is no seal.
            DoneMessage += (signed > 0 || videoSigned > 0)
                ? $" · lacre: {Path.GetFileName(sealPath)} ({signed} de {eligible} arquivo(s) de áudio{videoDesc} lacrado(s))"
                  + (stamped > 0 ? $" · carimbo de tempo de {stamped} dia(s) (.tsr ao lado)" : "")
                  + (proofs > 0 ? $" · prova de {proofs} dia(s) para conferência independente" : "")
                : " · sem lacre (gravações anteriores ao lacre)";
        }
        catch (OperationCanceledException)
        {
            // A cancellation at any await, whether during the audio, the video or the seal, ends
            // here.
            DoneMessage = "Exportação cancelada.";
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // Only these exception types become Error; others propagate.
            Error = ex.Message;
        }
        finally
        {
            // Runs on every path, so the export controls always come back.
            IsExporting = false;
            _exportCts.Dispose();
            _exportCts = null;
        }
    }

    /// <summary>
    /// Does nothing when no export is running.
    /// </summary>
    [RelayCommand]
    private void CancelExport() => _exportCts?.Cancel();

    [RelayCommand]
    private void OpenFolder()
    {
        // Opens Explorer with the last exported file selected, or else opens the destination
        // folder.
        if (LastExportPath is not null && File.Exists(LastExportPath))
            Process.Start("explorer.exe", $"/select,\"{LastExportPath}\"");
        else if (Directory.Exists(DestinationFolder))
            Process.Start("explorer.exe", $"\"{DestinationFolder}\"");
    }

    // ---- validação / estimativa --------------------------------------

    partial void OnSelectedInputChanged(AudioInput? value) { Schedule(); _ = RefreshCalendarAsync(); }
    /// <summary>
    /// Each of these edits goes through Schedule, so a burst of typing triggers a single analysis.
    /// </summary>
    partial void OnStartDateChanged(string value) => Schedule();
    partial void OnStartTimeChanged(string value) => Schedule();
    partial void OnEndDateChanged(string value) => Schedule();
    partial void OnEndTimeChanged(string value) => Schedule();
    partial void OnBitrateKbpsChanged(int value) => Schedule();
    partial void OnDestinationFolderChanged(string value) => Schedule();
    /// <summary>
    /// Only writes made outside the _settingName window count as user edits.
    /// </summary>
    partial void OnFileNameChanged(string value) { if (!_settingName) _nameEdited = true; }

    /// <summary>
    /// Any edit clears the previous result message, because it no longer matches the fields.
    /// </summary>
    private void Schedule()
    {
        DoneMessage = null;
        _debounce.Stop();
        _debounce.Start();
    }

    /// <summary>
    /// Parses local text, requires the end to be after the start and returns UTC; on failure it
    /// sets Error and leaves both outputs at default.
    /// </summary>
    private bool TryGetRange(out DateTime startUtc, out DateTime endUtc)
    {
        startUtc = endUtc = default;
        if (!TryParse(StartDate, StartTime, out var start) || !TryParse(EndDate, EndTime, out var end))
        {
            Error = "Data ou hora inválida. Use dd/MM/aaaa e HH:mm:ss.";
            return false;
        }
        // An equal start and end is rejected as well.
        if (end <= start)
        {
            Error = "O fim precisa ser depois do início.";
            return false;
        }
        startUtc = start.ToUniversalTime();
        endUtc = end.ToUniversalTime();
        return true;
    }

    /// <summary>
    /// Accepts values with or without leading zeros and with or without seconds; a missing seconds
    /// part reads as 0, and the result is marked local.
    /// </summary>
    private static bool TryParse(string date, string time, out DateTime local) =>
        DateTime.TryParseExact((date.Trim() + " " + time.Trim()),
            new[] { "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "d/M/yyyy H:mm:ss", "d/M/yyyy H:mm" },
            PtBr, DateTimeStyles.AssumeLocal, out local);

    private async Task AnalyzeAsync()
    {
        // Runs before validation, so the calendar follows the typed start date even when the range
        // is invalid.
        FollowStartMonth();
        Error = Warning = null;
        HasPlan = false;

        if (SelectedInput is null) { Error = "Cadastre uma entrada primeiro."; return; }
        if (!TryGetRange(out var start, out var end)) return;
        if (!RecordingFormat.IsValid(SelectedInput.SampleRate, BitrateKbps))
        {
            Error = "Esse bitrate não é suportado na taxa de amostragem desta entrada.";
            return;
        }

        // The plan's total length in seconds is the divisor for every coverage fraction below.
        var plan = await _export.PlanAsync(SelectedInput.Id, start, end, BitrateKbps);
        var total = plan.TotalSeconds;
        Coverage = plan.Recorded
            .Select(r => ((r.StartUtc - start).TotalSeconds / total,
                          (r.EndUtc - start).TotalSeconds / total))
            .ToList();

        CoverageText =
            $"{FormatDuration(total)} · {plan.RecordedFraction.ToString("P0", PtBr)} gravado · {plan.Segments.Count} arquivo(s)";
        // At most four gaps are listed: with six gaps, the first four are shown followed by "…".
        GapsText = plan.Gaps.Count switch
        {
            0 => "Sem lacunas.",
            1 => "1 lacuna, preenchida com silêncio: " + Describe(plan.Gaps[0]) + ".",
            _ => $"{plan.Gaps.Count} lacunas, preenchidas com silêncio: " +
                 string.Join(", ", plan.Gaps.Take(4).Select(Describe)) + (plan.Gaps.Count > 4 ? "…" : ".")
        };
        // Shows the plan's estimate in decimal megabytes.
        SizeText = "~ " + (plan.EstimatedBytes / 1e6).ToString("N1", PtBr) + " MB";
        HasPlan = true;

        // This lookup takes no cancellation token.
        var videoParts = await _videos.GetPartsAsync(SelectedInput.Id, start, end);
        HasVideo = videoParts.Count > 0;
        // The video size is the sum of the part files' lengths on disk.
        VideoText = HasVideo
            ? $"{videoParts.Count} minuto(s) de vídeo · ~ {(videoParts.Sum(p => new FileInfo(p.Path).Length) / 1e6).ToString("N0", PtBr)} MB. " +
              "O vídeo é copiado sem recodificar: começa no quadro-chave anterior ao início (até ~2 s antes)."
            : "";
        // Started without awaiting; LoadPreviewAsync cancels older previews on its own.
        _ = LoadPreviewAsync(SelectedInput, start, end, HasVideo);

        // The generated default replaces the name only until the user has edited it.
        if (!_nameEdited)
        {
            _settingName = true;
            FileName = AudioExportService.DefaultFileName(SelectedInput, start, end);
            _settingName = false;
        }
        // Runs after the name is set, so the extension matches the video choice.
        ApplyExtension();

        // An empty plan warns that the output would be only silence. Otherwise the destination
        // folder is checked against the estimated size, and any message returned becomes the
        // warning.
        if (plan.Segments.Count == 0)
            Warning = "Não há gravação nesse período; o arquivo seria só silêncio.";
        else if (AudioExportService.CheckDestination(Path.Combine(DestinationFolder, "x.mp3"), plan.EstimatedBytes)
                 is { } space)
            Warning = space;
    }

    private static string Describe(TimeRange r) =>
        $"{r.StartUtc.ToLocalTime():HH:mm:ss}–{r.EndUtc.ToLocalTime():HH:mm:ss}";

    /// <summary>
    /// Examples: 3725 s gives "1 h 2 min", 125 s gives "2 min 5 s" and 42 s gives "42 s".
    /// </summary>
    private static string FormatDuration(double seconds)
    {
        var t = TimeSpan.FromSeconds(seconds);
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours} h {t.Minutes} min";
        if (t.TotalMinutes >= 1) return $"{t.Minutes} min {t.Seconds} s";
        return $"{t.Seconds} s";
    }
}
