/*
 * Drives the inputs screen: it lists the registered inputs, opens an editor to create or change
 * one, turns recording on or off for a row, and deletes an input with all its data after a typed
 * confirmation code. The editor's device list merges capture devices from the audio device
 * service, DirectShow video cards and registered streaming sources; LoadAsync, NewAsync and
 * EditAsync reload the stream and DirectShow lists before FillDevices rebuilds Devices. The editor
 * fields are observable properties that SaveAsync copies into a new AudioInput, validates, saves,
 * and then hands to the recorder manager so a running recording picks up the change. Which video
 * modes and hint text are offered depends on the selected device, and choosing a device or a
 * reduced mode starts encoder detection in the background. Recording ranges live as row view
 * models whose edits refresh a weekly summary, and a guided tour can open the new-input editor and
 * close it again.
 */
using System.Collections.ObjectModel;
using System.IO;
using JaltaBex.Audio;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using JaltaBex.Matching;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JaltaBex.App.ViewModels;

public partial class InputsViewModel : ObservableObject, IPageLoad, JaltaBex.App.Tour.ITourHost
{
    private readonly InputService _inputs;
    private readonly AudioDeviceService _devices;
    private readonly SettingsService _settings;
    private readonly JaltaBex.Audio.RecorderManager _recorders;
    private readonly InputPurgeService _purge;
    private readonly JaltaBex.Audio.PreviewPlayer _preview;
    private readonly StreamSourceService _streamSources;
    /// <summary>Fontes de streaming cadastradas (Configurações → Fontes de streaming).</summary>
    private List<CaptureDeviceInfo> _streams = [];
    /// <summary>Fontes do DirectShow (placas de captura de vídeo + entradas de áudio), detectadas ao
    /// abrir a tela e sob demanda ("Atualizar").</summary>
    private DshowDevices _dshow = DshowDevices.Empty;
    /// <summary>
    /// Caches the DirectShow enumeration: after the first load it is reused until
    /// LoadVideoDevicesAsync is called with force, which only the "Atualizar" command does.
    /// </summary>
    private bool _dshowLoaded;
    /// <summary>
    /// Set only when the tour opened the editor, so EndTour closes that editor and nothing else,
    /// and RunTourActionAsync cannot open it a second time during the same tour.
    /// </summary>
    private bool _tourOpened;

    public InputsViewModel(InputService inputs, AudioDeviceService devices,
        SettingsService settings, JaltaBex.Audio.RecorderManager recorders, InputPurgeService purge,
        JaltaBex.Audio.PreviewPlayer preview, StreamSourceService streamSources)
    {
        _inputs = inputs;
        _devices = devices;
        _settings = settings;
        _recorders = recorders;
        _purge = purge;
        _preview = preview;
        _streamSources = streamSources;
    }

    /// <summary>
    /// Rebuilds the stream list from every registered source on each call, so a source added in
    /// settings appears the next time the screen or the editor loads; FillDevices appends these
    /// entries to Devices.
    /// </summary>
    private async Task LoadStreamsAsync()
    {
        var sources = await _streamSources.GetAllAsync();
        _streams = sources.Select(s => CaptureDeviceInfo.FromStream(s.Source)).ToList();
    }

    /// <summary>
    /// The result replaces the whole DirectShow snapshot, video and audio names together;
    /// CaptureAudioDevices only sees the new audio names after the next FillDevices.
    /// </summary>
    private async Task LoadVideoDevicesAsync(bool force = false)
    {
        if (_dshowLoaded && !force) return;
        _dshow = await VideoDevices.ListAsync();
        _dshowLoaded = true;
    }

    /// <summary>Entradas de áudio do DirectShow (chip de TV): ligar ao painel de áudio de uma
    /// placa de vídeo com "Vídeo + canal de áudio separado" e a URL vai `audio="<uma destas>"`
    /// (o FFmpeg exige o nome exato, que o app já casou à placa no cadastro).</summary>
    public ObservableCollection<string> CaptureAudioDevices { get; } = [];

    /// <summary>
    /// Holds the DirectShow audio name paired with a video device; SaveAsync stores it only when
    /// the selected device is a video device and writes null otherwise.
    /// </summary>
    [ObservableProperty] private string? _selectedCaptureAudio;

    /// <summary>
    /// This list has no Off entry, which is why OnSelectedDeviceChanged turns Off into Faithful
    /// when the selection moves from a stream to a capture video device.
    /// </summary>
    private static readonly IReadOnlyList<Option<VideoMode>> CaptureVideoModes =
    [
        new(VideoMode.Faithful, "Fiel (original)"),
        new(VideoMode.Reduced720, "Reduzido 720p"),
        new(VideoMode.Reduced480, "Reduzido 480p"),
    ];

    private static readonly IReadOnlyList<Option<VideoMode>> StreamVideoModes =
    [
        new(VideoMode.Faithful, "Fiel (cópia do original, sem recodificar)"),
        new(VideoMode.Reduced720, "Reduzido 720p (recodifica)"),
        new(VideoMode.Reduced480, "Reduzido 480p (recodifica)"),
        new(VideoMode.Off, "Não gravar o vídeo (só o áudio)"),
    ];

    /// <summary>Modos de vídeo: as fontes de streaming têm também "não gravar o vídeo".</summary>
    public IReadOnlyList<Option<VideoMode>> VideoModes
        => IsStreamVideoSelected ? StreamVideoModes : CaptureVideoModes;

    public bool IsVideoSelected => SelectedDevice?.IsVideo == true;

    /// <summary>Fonte de streaming com imagem.</summary>
    public bool IsStreamVideoSelected
        => SelectedDevice is { IsStream: true, Media: StreamMediaKind.AudioVideo or StreamMediaKind.Video };

    /// <summary>Vídeo de dispositivo (DirectShow) ou de fonte de streaming com imagem: os dois
    /// guardam no mesmo formato (arquivos de vídeo por minuto).</summary>
    public bool ShowVideoOptions => IsVideoSelected || IsStreamVideoSelected;

    /// <summary>
    /// Recomputed whenever VideoMode, VideoEncoder or VideoRetentionDays change (through
    /// NotifyPropertyChangedFor) and whenever the selected device changes.
    /// </summary>
    public string VideoHint => IsStreamVideoSelected ? StreamVideoHint : CaptureVideoHint;
    /// <summary>No nome do encoder escolhido (software ou de hardware, no mesmo formato).</summary>
    private string EncoderText => VideoEncoder is { } enc ? JaltaBex.Core.VideoFormat.EncoderName(enc) : "verificando…";
    private string RetentionText => $"o vídeo fica {VideoRetentionDays} dias (Configurações → Retenção), o áudio segue a retenção dele.";

    private string CaptureVideoHint =>
        "O vídeo é gravado em H.264, um arquivo por minuto ao lado do MP3, com lacre próprio. " +
        $"Encoder: {EncoderText}. " +
        $"Estimativa: cerca de {StorageInfo.FormatGb(JaltaBex.Core.VideoFormat.BytesPerDay(VideoMode))} por dia; " +
        RetentionText;

    /// <summary>
    /// Faithful copies the stream without re-encoding, so it has no per-day estimate; both Reduced
    /// modes fall into the last arm, which names the encoder and gives the BytesPerDay estimate.
    /// </summary>
    private string StreamVideoHint => VideoMode switch
    {
        VideoMode.Faithful => "O vídeo é copiado como chega da fonte (sem recodificar, quase sem CPU), um arquivo " +
            "por minuto ao lado do MP3, com lacre próprio. O tamanho segue a taxa da fonte; Configurações → " +
            "Armazenamento mostra o consumo real depois de alguns minutos de gravação. " + RetentionText,
        VideoMode.Off => "O vídeo não é gravado: só o áudio (MP3 por minuto, auditoria). O Ao vivo continua " +
            "mostrando a imagem, exceto nas lives do YouTube (só o áudio é baixado).",
        _ => "O vídeo é recodificado em H.264 pelo encoder " + EncoderText + ", um arquivo por minuto ao lado do MP3, " +
            "com lacre próprio. " +
            $"Estimativa: cerca de {StorageInfo.FormatGb(JaltaBex.Core.VideoFormat.BytesPerDay(VideoMode))} por dia; " +
            RetentionText
    };

    /// <summary>
    /// Writes either the detected encoder name, a "nenhum" message when detection returns null, or
    /// an FFmpeg-missing message; only FileNotFoundException is turned into text here.
    /// </summary>
    private async Task DetectEncoderAsync()
    {
        try
        {
            VideoEncoder = await VideoDevices.DetectEncoderAsync() ?? "nenhum (placa de vídeo sem H.264)";
        }
        catch (FileNotFoundException)
        {
            VideoEncoder = "FFmpeg não encontrado (reinstale o programa)";
        }
    }

    /// <summary>
    /// Only the reduced modes re-encode, so only they start detection; the call is not awaited and
    /// the result reaches the hint later through VideoEncoder.
    /// </summary>
    partial void OnVideoModeChanged(JaltaBex.Core.VideoMode value)
    {
        if (value is VideoMode.Reduced720 or VideoMode.Reduced480)
            _ = DetectEncoderAsync();
    }

    public ObservableCollection<InputRowViewModel> Rows { get; } = [];
    public ObservableCollection<CaptureDeviceInfo> Devices { get; } = [];
    public IReadOnlyList<Option<ChannelMode>> ChannelModes { get; } =
    [
        new(ChannelMode.Mono, "Mono (mistura L+R)"),
        new(ChannelMode.Stereo, "Estéreo"),
        new(ChannelMode.Left, "Somente canal esquerdo (L)"),
        new(ChannelMode.Right, "Somente canal direito (R)"),
    ];
    /// <summary>
    /// Labels divide the rate by 1000 with format 0.##: 44100 becomes "44.1 kHz" and 48000 becomes
    /// "48 kHz".
    /// </summary>
    public IReadOnlyList<Option<int>> SampleRates { get; }
        = RecordingFormat.SampleRates.Select(r => new Option<int>(r, $"{r / 1000.0:0.##} kHz")).ToList();
    public IReadOnlyList<Option<int>> Bitrates { get; }
        = RecordingFormat.BitratesKbps.Select(b => new Option<int>(b, $"{b} kbps")).ToList();

    [ObservableProperty] private bool _isEditorOpen;

    /// <summary>Para o vídeo reduzido checar o encoder disponível no PC.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(VideoHint))]
    private JaltaBex.Core.VideoMode _videoMode;

    [ObservableProperty] private bool _alertNoImage = true;
    [ObservableProperty] private bool _alertBlack;
    [ObservableProperty] private bool _alertFrozen;

    /// <summary>Codec de vídeo escolhido entre os que a placa de vídeo suporta (software ou de
    /// hardware) ou mensagem de que não há um disponível.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(VideoHint))]
    private string? _videoEncoder;

    /// <summary>Dias do vídeo (o default das configurações).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(VideoHint))]
    private int _videoRetentionDays = 30;
    [ObservableProperty] private string _editorTitle = "";
    [ObservableProperty] private int _editingId;
    [ObservableProperty] private string _name = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLoopbackSelected)),
     NotifyPropertyChangedFor(nameof(IsStreamSelected)), NotifyPropertyChangedFor(nameof(StreamHint))]
    private CaptureDeviceInfo? _selectedDevice;
    /// <summary>
    /// Also used as the opening part of StreamHint when the selected stream carries only video.
    /// </summary>
    public const string VideoOnlyStreamMessage =
        "Esta fonte é só de vídeo (sem áudio): grava o vídeo por minuto e é vigiada pela imagem " +
        "(alertas de sem imagem, tela preta e imagem congelada, em vez do silêncio). " +
        "Sem áudio não há MP3 nem auditoria de spots nesta entrada. ";

    [ObservableProperty] private ChannelMode _channelMode;
    [ObservableProperty] private int _sampleRate;
    [ObservableProperty] private int _bitrateKbps;
    [ObservableProperty] private bool _isEnabled = true;
    [ObservableProperty] private bool _isActive = true;
    /// <summary>
    /// The per-input choice; ContinuousTranscriptionOn below holds the global setting, and a new
    /// input starts with the global value copied into both.
    /// </summary>
    [ObservableProperty] private bool _continuousTranscription;
    [ObservableProperty] private bool _continuousTranscriptionOn;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _countText = "";
    /// <summary>Legenda da fonte selecionada: tipo detectado e ajuda (só fontes de streaming).</summary>
    public string StreamHint => SelectedDevice is { IsStream: true } d
        ? (d.Media switch
        {
            StreamMediaKind.Video => VideoOnlyStreamMessage,
            StreamMediaKind.AudioVideo => "Esta fonte tem vídeo e áudio: o áudio vira MP3 por minuto (auditoria) e o vídeo é gravado conforme a opção abaixo. ",
            StreamMediaKind.Unknown => "Tipo da fonte não verificado: use \"Testar\" em Configurações → Fontes de streaming para saber se ela tem áudio, vídeo ou os dois. ",
            _ => "",
        }) + "Streaming: o áudio chega alguns segundos depois do ar " +
              "(atraso do servidor + o buffer da fonte). A tolerância da grade (±2 min por padrão) costuma cobrir " +
              "isso. Se a conexão cair, o trecho fica \"sem gravação\" e o app reconecta sozinho. Endereço, " +
              "senha e buffer ficam em Configurações → Fontes de streaming."
        : "";

    public bool IsLoopbackSelected => SelectedDevice?.IsLoopback == true;
    public bool IsStreamSelected => SelectedDevice?.IsStream == true;

    /// <summary>
    /// The video flags, the mode list and the hint are computed from SelectedDevice, so they must
    /// be raised here by hand; VideoMode is raised too because the list it is matched against may
    /// have just been swapped.
    /// </summary>
    partial void OnSelectedDeviceChanged(CaptureDeviceInfo? value)
    {
        OnPropertyChanged(nameof(IsVideoSelected));
        OnPropertyChanged(nameof(IsStreamVideoSelected));
        OnPropertyChanged(nameof(ShowVideoOptions));
        OnPropertyChanged(nameof(VideoModes));
        OnPropertyChanged(nameof(VideoMode));
        OnPropertyChanged(nameof(VideoHint));
        // A video capture device cannot use Off (that option exists only in the stream
        // list), so a mode carried over from a stream source is reset to Faithful before the list
        // switches.
        if (value?.IsVideo == true && VideoMode == VideoMode.Off)
            VideoMode = VideoMode.Faithful;
        // Everything below applies only to DirectShow video devices; streams and audio devices
        // stop here.
        if (value?.IsVideo != true) return;
        // A paired audio name that is still listed is kept; otherwise one is guessed from the
        // video device's name among the listed audio inputs.
        if (SelectedCaptureAudio == null || !CaptureAudioDevices.Contains(SelectedCaptureAudio))
            SelectedCaptureAudio = VideoDevices.GuessCaptureAudio(value.Name, CaptureAudioDevices);
        // Capture video is always encoded to H.264 and its hint always names the encoder, so
        // detection runs for every video device regardless of mode.
        _ = DetectEncoderAsync();
    }

    [ObservableProperty] private bool _useWindows;
    [ObservableProperty] private string _windowsSummary = "";
    [ObservableProperty] private bool _windowsSummaryIsError;
    public ObservableCollection<RecordingSlotRowViewModel> Windows { get; } = [];

    /// <summary>
    /// Turning ranges on with an empty list seeds one default range, so the summary never starts in
    /// the "add at least one" state.
    /// </summary>
    partial void OnUseWindowsChanged(bool value)
    {
        if (value && Windows.Count == 0)
            AddWindow();
        UpdateWindowsSummary();
    }

    [RelayCommand]
    private void AddWindow()
    {
        // The first range defaults to weekdays 06:00–18:00; each later one copies the previous
        // range's days and defaults to 18:00–22:00.
        var last = Windows.LastOrDefault();
        Windows.Add(last == null
            ? NewWindowRow(WeekDays.Weekdays, new TimeOnly(6, 0), new TimeOnly(18, 0))
            : NewWindowRow(last.SelectedDays, new TimeOnly(18, 0), new TimeOnly(22, 0)));
        UpdateWindowsSummary();
    }

    [RelayCommand]
    private void RemoveWindow(RecordingSlotRowViewModel row)
    {
        Windows.Remove(row);
        UpdateWindowsSummary();
    }

    /// <summary>
    /// Each row receives UpdateWindowsSummary as a callback, so an edit inside a row refreshes the
    /// summary without this class watching the row.
    /// </summary>
    private RecordingSlotRowViewModel NewWindowRow(WeekDays days, TimeOnly start, TimeOnly end)
        => new(days, start, end, UpdateWindowsSummary);

    /// <summary>
    /// Each row is converted with its position in the list; ToWindow can throw FormatException,
    /// which both UpdateWindowsSummary and SaveAsync catch.
    /// </summary>
    private List<RecordingSlot> ParseWindows() => Windows.Select((w, i) => w.ToWindow(i)).ToList();

    /// <summary>
    /// Checks run in order: ranges off clears the summary; no ranges, or a range with no days,
    /// shows an error naming the 1-based position (index 0 gives "Faixa 1"); otherwise the weekly
    /// hours come from RecordingPlan.
    /// </summary>
    private void UpdateWindowsSummary()
    {
        if (!UseWindows) { WindowsSummary = ""; WindowsSummaryIsError = false; return; }
        try
        {
            var parsed = ParseWindows();
            if (parsed.Count == 0)
            {
                WindowsSummary = "Adicione pelo menos uma faixa.";
                WindowsSummaryIsError = true;
                return;
            }
            var problema = parsed.FindIndex(w => w.Days == WeekDays.None);
            if (problema >= 0)
            {
                WindowsSummary = $"Faixa {problema + 1}: escolha pelo menos um dia.";
                WindowsSummaryIsError = true;
                return;
            }
            var horas = RecordingPlan.HoursPerWeek(RecordingMode.Slots, parsed);
            WindowsSummary = $"Grava {horas:0.#} h por semana (de 168 h). " +
                             "Fora das faixas, nenhum arquivo é gerado.";
            WindowsSummaryIsError = false;
        }
        catch (FormatException exception)
        {
            WindowsSummary = exception.Message;
            WindowsSummaryIsError = true;
        }
    }

    /// <summary>
    /// The saved ranges are added in SortOrder before UseWindows is set, so the seeding in
    /// OnUseWindowsChanged adds a default row only when the input has no saved ranges. UseWindows
    /// may not change at all, and then its handler does not run, so the summary is refreshed
    /// explicitly.
    /// </summary>
    private void LoadWindows(AudioInput? input)
    {
        Windows.Clear();
        foreach (var w in (input?.RecordingSlots ?? []).OrderBy(w => w.SortOrder))
            Windows.Add(NewWindowRow(w.Days, w.Start, w.End));
        UseWindows = input?.RecordingMode == RecordingMode.Slots;
        UpdateWindowsSummary();
    }

    /// <summary>
    /// Order matters: streams and DirectShow devices must be loaded before FillDevices, and Devices
    /// must be filled before ReloadRowsAsync, which marks rows whose DeviceId is not in Devices as
    /// missing.
    /// </summary>
    public async Task LoadAsync()
    {
        await LoadStreamsAsync();
        await LoadVideoDevicesAsync();
        FillDevices();
        await ReloadRowsAsync();
    }

    private async Task ReloadRowsAsync()
    {
        var inputs = await _inputs.GetAllAsync();
        var attached = Devices.Select(d => d.Id).ToHashSet();
        Rows.Clear();
        foreach (var input in inputs)
            Rows.Add(new InputRowViewModel(input, !attached.Contains(input.DeviceId)));
        // With a limit of 5, three rows read "3 de 5 entradas do plano"; seven rows read "7
        // entradas cadastradas · o plano grava até 5 ao mesmo tempo".
        var max = _inputs.PlanMaxInputs;
        CountText = Rows.Count <= max
            ? $"{Rows.Count} de {max} entradas do plano"
            : $"{Rows.Count} entradas cadastradas · o plano grava até {max} ao mesmo tempo";
        // CanCreate depends on Rows.Count, so the New command's enabled state has to be
        // re-evaluated after every reload.
        NewCommand.NotifyCanExecuteChanged();
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task RefreshDevicesAsync()
    {
        // O "Atualizar" redescobre as placas (e os chips DirectShow).
        await LoadVideoDevicesAsync(force: true);
        FillDevices();
    }

    /// <summary>
    /// The selected device id and the paired audio name are saved before the lists are cleared and
    /// restored afterwards; the device is found again by Id, so one that has vanished leaves
    /// SelectedDevice null. A failure listing audio devices sets Error, but DirectShow and stream
    /// entries are still added.
    /// </summary>
    private void FillDevices()
    {
        var selected = SelectedDevice?.Id;
        var selectedCaptureAudio = SelectedCaptureAudio;
        Devices.Clear();
        try
        {
            foreach (var device in _devices.GetCaptureDevices())
                Devices.Add(device);
        }
        catch (Exception exception)
        {
            Error = "Não foi possível listar os dispositivos de áudio: " + exception.Message;
        }
        // Placas e TVs do DirectShow.
        foreach (var name in _dshow.Video)
            Devices.Add(CaptureDeviceInfo.FromVideo(name));
        foreach (var stream in _streams)
            Devices.Add(stream);
        CaptureAudioDevices.Clear();
        foreach (var name in _dshow.Audio)
            CaptureAudioDevices.Add(name);
        // The paired audio name is restored before SelectedDevice, so OnSelectedDeviceChanged
        // finds the previous choice and keeps it if it is still listed.
        SelectedCaptureAudio = selectedCaptureAudio;
        SelectedDevice = Devices.FirstOrDefault(d => d.Id == selected);
    }

    private bool CanCreate() => Rows.Count < _inputs.PlanMaxInputs;

    /// <summary>
    /// The fields are reset before FillDevices, and the device chosen afterwards overrides the
    /// selection that FillDevices restored.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task NewAsync()
    {
        var settings = await _settings.GetAsync();
        await LoadStreamsAsync();
        await LoadVideoDevicesAsync();
        EditingId = 0;
        EditorTitle = "Nova entrada";
        Name = "";
        VideoRetentionDays = settings.VideoRetentionDays;
        VideoMode = VideoMode.Faithful;
        AlertNoImage = true;
        AlertBlack = false;
        AlertFrozen = false;
        SelectedCaptureAudio = null;
        FillDevices();
        // Prefere um dispositivo que nenhuma entrada cadastrada usa ainda.
        SelectedDevice = Devices.FirstOrDefault(d => Rows.All(r => r.Input.DeviceId != d.Id))
                         ?? Devices.FirstOrDefault();
        ChannelMode = settings.DefaultChannelMode;
        SampleRate = settings.DefaultSampleRate;
        BitrateKbps = settings.DefaultBitrateKbps;
        IsEnabled = true;
        IsActive = true;
        ContinuousTranscriptionOn = settings.ContinuousTranscription;
        ContinuousTranscription = settings.ContinuousTranscription;
        LoadWindows(null);
        Error = null;
        IsEditorOpen = true;
    }

    [RelayCommand]
    private async Task EditAsync(InputRowViewModel row)
    {
        var settings = await _settings.GetAsync();
        ContinuousTranscriptionOn = settings.ContinuousTranscription;
        VideoRetentionDays = settings.VideoRetentionDays;
        await LoadStreamsAsync();
        await LoadVideoDevicesAsync();
        ContinuousTranscription = row.Input.ContinuousTranscription;
        var input = row.Input;
        EditingId = input.Id;
        EditorTitle = "Editar entrada";
        Name = input.Name;
        VideoMode = input.VideoMode;
        AlertNoImage = input.AlertNoImage;
        AlertBlack = input.AlertBlack;
        AlertFrozen = input.AlertFrozen;
        SelectedCaptureAudio = input.CaptureAudioDevice;
        FillDevices();
        // Null when the saved device is not connected; the DeviceMissing message below tells the
        // user to choose another one.
        SelectedDevice = Devices.FirstOrDefault(d => d.Id == input.DeviceId);
        ChannelMode = input.ChannelMode;
        SampleRate = input.SampleRate;
        BitrateKbps = input.BitrateKbps;
        IsEnabled = input.IsEnabled;
        IsActive = input.IsActive;
        LoadWindows(input);
        Error = row.DeviceMissing
            ? "O dispositivo \"" + input.DeviceName + "\" não está conectado. Escolha outro ou reconecte-o."
            : null;
        IsEditorOpen = true;
    }

    [RelayCommand]
    private void Cancel() => IsEditorOpen = false;

    /// <summary>
    /// While a user-opened editor is showing, tour actions are blocked so the tour cannot overwrite
    /// what is being edited.
    /// </summary>
    public bool CanRunTourActions => _tourOpened || !IsEditorOpen;

    /// <summary>
    /// Only the "nova-entrada" action does anything, at most once per tour, and only while the plan
    /// still allows another input.
    /// </summary>
    public async Task RunTourActionAsync(string action)
    {
        if (_tourOpened || action != "nova-entrada" || !NewCommand.CanExecute(null)) return;
        _tourOpened = true;
        await NewCommand.ExecuteAsync(null);
    }

    public void EndTour()
    {
        if (!_tourOpened) return;
        _tourOpened = false;
        // O editor vazio da entrada nova aberta pelo tour não fica na tela depois dele.
        if (EditingId == 0) IsEditorOpen = false;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!JaltaBex.App.Access.AccessUi.Allow("entradas.editar",
                $"Salvar entrada: {Name}")) return;
        // SaveAsync checks permission, parses ranges, builds the input, validates it, saves,
        // closes the editor, reloads the rows and then reloads the recorder. Validation problems
        // are joined one per line into Error; ArgumentException and InvalidOperationException from
        // saving also go to Error, while IsBusy is cleared in every case.
        List<RecordingSlot> windows;
        // Slot rows are parsed only when ranges are on; otherwise an empty list is saved with
        // Always mode.
        try { windows = UseWindows ? ParseWindows() : []; }
        catch (FormatException exception) { Error = exception.Message; return; }
        // EditingId is 0 for a new input. With no device selected, SourceType falls back to
        // Capture and the Id and name are empty, leaving rejection to InputService.Validate.
        var input = new AudioInput
        {
            Id = EditingId,
            Name = Name.Trim(),
            SourceType = SelectedDevice?.Kind ?? AudioSourceType.Capture,
            DeviceId = SelectedDevice?.Id ?? "",
            DeviceName = SelectedDevice?.DisplayName ?? "",
            ChannelMode = ChannelMode,
            SampleRate = SampleRate,
            BitrateKbps = BitrateKbps,
            IsEnabled = IsEnabled,
            IsActive = IsActive,
            ContinuousTranscription = ContinuousTranscription,
            StreamSourceId = SelectedDevice?.StreamSourceId,
            VideoDevice = SelectedDevice?.IsVideo == true ? SelectedDevice.Name : null,
            CaptureAudioDevice = SelectedDevice?.IsVideo == true ? SelectedCaptureAudio : null,
            VideoMode = VideoMode,
            AlertNoImage = AlertNoImage,
            AlertBlack = AlertBlack,
            AlertFrozen = AlertFrozen,
            RecordingMode = UseWindows ? RecordingMode.Slots : RecordingMode.Always,
            RecordingSlots = windows
        };
        var problems = InputService.Validate(input).ToList();
        if (problems.Count > 0) { Error = string.Join(Environment.NewLine, problems); return; }
        IsBusy = true;
        try
        {
            var saved = await _inputs.SaveAsync(input);
            IsEditorOpen = false;
            await ReloadRowsAsync();
            // Atualiza a gravação na hora: se já estava gravando, troca o formato dos próximos arquivos.
            var reload = await _recorders.ReloadInputAsync(saved.Id);
            if (reload != null)
                System.Windows.MessageBox.Show(reload, "Licença", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            Error = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ToggleEnabledAsync(InputRowViewModel row)
    {
        if (!JaltaBex.App.Access.AccessUi.Allow("entradas.editar",
                $"Ligar/desligar a gravação da entrada: {row.Input.Name}")) return;
        var input = row.Input;
        // Confirmation is asked only when disabling an input that currently has a running
        // recorder, with No as the default button; enabling, or disabling an idle input, flips the
        // flag without asking.
        if (input.IsEnabled
            && _recorders.Recorders.Any(r => r.Input.Id == input.Id)
            && System.Windows.MessageBox.Show(
                   $"Desligar a entrada \"{input.Name}\"? A gravação dela vai parar.\n\n" +
                   "Os horários da grade enquanto ela estiver desligada serão auditados como \"Sem gravação\".",
                   "Desligar entrada", System.Windows.MessageBoxButton.YesNo,
                   System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No)
               != System.Windows.MessageBoxResult.Yes)
            return;
        // The row's own AudioInput is changed in place before it is saved.
        input.IsEnabled = !input.IsEnabled;
        await _inputs.SaveAsync(input);
        await ReloadRowsAsync();
        var reload = await _recorders.ReloadInputAsync(input.Id);
        if (reload != null)
            System.Windows.MessageBox.Show(reload, "Licença", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
    }

    // ---- Exclusão com código de confirmação (entrada + gravações e dados dela) ----

    [ObservableProperty] private bool _isPurgeOpen;
    [ObservableProperty] private PurgeSummary? _purgeSummary;
    [ObservableProperty] private string _purgeCode = "";
    [ObservableProperty] private string? _purgeError;
    [ObservableProperty] private string? _lastMessage;
    /// <summary>
    /// Every keystroke re-evaluates CodeMatches and the confirm command's enabled state.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConfirmPurgeCommand)), NotifyPropertyChangedFor(nameof(CodeMatches))]
    private string _typedCode = "";
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConfirmPurgeCommand))]
    private bool _isPurging;

    /// <summary>
    /// The comparison rules live in ConfirmationCode.Matches; the purge service receives both codes
    /// again in PurgeAsync.
    /// </summary>
    public bool CodeMatches => ConfirmationCode.Matches(PurgeCode, TypedCode);

    /// <summary>
    /// Empty when no summary is loaded; because the list is computed, OnPurgeSummaryChanged raises
    /// it whenever the summary changes.
    /// </summary>
    public IReadOnlyList<string> PurgeLines => PurgeSummary is { } s
        ?
        [
            $"Gravações: {s.RecordingFiles} arquivo(s), {FormatSize(s.RecordingBytes)}",
            $"Spots: {s.Spots} (áudios: {FormatSize(s.SpotBytes)})",
            $"Horários da grade: {s.ScheduleItems}",
            $"Resultados de auditoria e transcrições: {s.AuditResults}",
            $"Frases da transcrição contínua (busca): {s.Transcripts}"
        ]
        : Array.Empty<string>();

    partial void OnPurgeSummaryChanged(PurgeSummary? value) => OnPropertyChanged(nameof(PurgeLines));

    [RelayCommand]
    private async Task DeleteAsync(InputRowViewModel row)
    {
        if (!JaltaBex.App.Access.AccessUi.Allow("entradas.editar",
                $"Excluir entrada: {row.Input.Name}")) return;
        IsEditorOpen = false;
        PurgeError = null;
        LastMessage = null;
        TypedCode = "";
        PurgeCode = ConfirmationCode.New(6);
        PurgeSummary = await _purge.GetSummaryAsync(row.Input.Id);
        IsPurgeOpen = true;
    }

    [RelayCommand]
    private void CancelPurge()
    {
        IsPurgeOpen = false;
        TypedCode = "";
    }

    /// <summary>
    /// Both IsPurging and TypedCode notify the confirm command, so the button stays disabled during
    /// a purge and until the typed code matches.
    /// </summary>
    private bool CanConfirmPurge() => !IsPurging && CodeMatches;

    [RelayCommand(CanExecute = nameof(CanConfirmPurge))]
    private async Task ConfirmPurgeAsync()
    {
        // Permission is checked again at confirmation, separately from the check made when the
        // dialog was opened.
        if (!JaltaBex.App.Access.AccessUi.Allow("entradas.editar",
                "Confirmar a exclusão da entrada e das gravações")) return;
        if (PurgeSummary is not { } summary) return;
        IsPurging = true;
        PurgeError = null;
        try
        {
            // Preview playback is stopped before the purge so the player is not reading files that
            // are about to be deleted.
            _preview.Stop();
            var result = await _purge.PurgeAsync(summary.InputId, PurgeCode, TypedCode);
            IsPurgeOpen = false;
            // A partial failure still closes the dialog and reports the paths that could not be
            // removed; an exception keeps the dialog open and shows its message in PurgeError.
            LastMessage = result.FailedPaths.Count == 0
                ? $"\"{summary.InputName}\" foi excluída com todos os dados ({FormatSize(summary.TotalBytes)} liberados)."
                : $"\"{summary.InputName}\" foi excluída, mas {result.FailedPaths.Count} arquivo(s)/pasta(s) não puderam ser apagados " +
                  $"(podem estar abertos em outro programa): {string.Join("; ", result.FailedPaths)}";
            await ReloadRowsAsync();
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException)
        {
            PurgeError = exception.Message;
        }
        finally
        {
            IsPurging = false;
        }
    }

    /// <summary>
    /// Sizes under 1,000,000,000 bytes are shown in MB of 10^6 bytes: 123,456,789 bytes becomes
    /// about "123.5 MB" (the separators follow the current culture); larger sizes go through
    /// StorageInfo.FormatGb.
    /// </summary>
    private static string FormatSize(long bytes)
        => bytes < 1_000_000_000 ? $"{bytes / 1e6:N1} MB" : StorageInfo.FormatGb(bytes);
}
