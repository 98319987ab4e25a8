/*
 * Settings edited on screen are held as editable fields, mostly text, and turned into a persisted
 * AppSettings only on save. LoadAsync reads the saved settings into those fields and keeps them in
 * _loaded. SaveAsync parses and validates the fields, creates the folders, writes the startup
 * registration and saves, then stores the per-input continuous transcription flags and replaces
 * _loaded. _loaded is the reference for the backup-folder check, the backup status and detecting a
 * new recordings root. The disk projection reruns whenever the recordings root or either retention
 * field changes, and again after load and save, once the folder size has been measured off the UI
 * thread.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JaltaBex.App.Access;
using JaltaBex.App.Tour;
using JaltaBex.Audio;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using JaltaBex.Transcription;

namespace JaltaBex.App.ViewModels;

/// <summary>
/// Configurações gerais do aplicativo: pastas de armazenamento, retenção e projeção de uso de
/// disco, backup do banco, formato de áudio padrão, saída de áudio e transcrição. Também expõe
/// as seções de usuários, aparência, fontes de streaming, integração e reset do sistema.
/// </summary>
public partial class SettingsViewModel : ObservableObject, IPageLoad, ITourHost
{
    /// <summary>
    /// Services are kept for the lifetime of the view model; the child view models are exposed
    /// through properties below instead.
    /// </summary>
    private readonly SettingsService settings;
    private readonly InputService inputs;
    private readonly TranscriptionService transcription;
    private readonly ContinuousTranscriptionService continuous;
    private readonly AudioDeviceService audioDevices;
    private readonly DatabaseBackupService backup;

    public SettingsViewModel(
        SettingsService settings,
        InputService inputs,
        TranscriptionService transcription,
        ContinuousTranscriptionService continuous,
        StreamSourcesViewModel streams,
        IntegrationViewModel integration,
        AudioDeviceService devices,
        DatabaseBackupService backup,
        SystemResetViewModel reset,
        UsersViewModel users,
        AppearanceViewModel appearance)
    {
        this.settings = settings;
        this.inputs = inputs;
        this.transcription = transcription;
        this.continuous = continuous;
        this.audioDevices = devices;
        this.backup = backup;
        Users = users;
        Appearance = appearance;
        Streams = streams;
        this.Integration = integration;
        Reset = reset;

        // Option pairs a stored value with its on-screen label; these lists are built once here
        // and do not change afterwards.
        ChannelModes = new[]
        {
            new Option<ChannelMode>(ChannelMode.Mono, "Mono"),
            new Option<ChannelMode>(ChannelMode.Stereo, "Estéreo"),
            new Option<ChannelMode>(ChannelMode.Left, "Canal L"),
            new Option<ChannelMode>(ChannelMode.Right, "Canal R"),
        };
        // The label divides by 1000 and drops trailing zeros: 44100 becomes "44.1 kHz" and 48000
        // becomes "48 kHz" (decimal separator per current culture).
        SampleRates = RecordingFormat.SampleRates.Select(r => new Option<int>(r, $"{r / 1000.0:0.##} kHz")).ToList();
        Bitrates = RecordingFormat.BitratesKbps.Select(b => new Option<int>(b, $"{b} kbps")).ToList();
        // Item1 is the model id stored in the settings and Item2 is the label shown in the combo.
        TranscriptionModels = TranscriptionService.Models.Select(m => new Option<string>(m.Item1, m.Item2)).ToList();
    }

    #region ITourHost

    // Roteiro guiado: abre a aba pedida pela etapa ("Usuários" ou a primeira aba), guarda a aba
    // escolhida pelo usuário e a restaura ao sair do roteiro.
    public bool CanRunTourActions => true;

    /// <summary>
    /// Restores the tab remembered at the first tour action; if the tour ran no action, nothing was
    /// remembered and the current tab stays.
    /// </summary>
    public void EndTour()
    {
        if (_tabBeforeTour is { } tab) SelectedTab = tab;
        _tabBeforeTour = null;
    }

    public Task RunTourActionAsync(string action)
    {
        // ??= records the user's tab only on the first action, so later steps cannot overwrite it
        // with a tab the tour itself chose.
        _tabBeforeTour ??= SelectedTab;
        // Index 1 is the Users tab, used only when that tab is visible; any other action, or a
        // hidden Users tab, goes to index 0.
        SelectedTab = action == "aba-usuarios" && Users.TabVisible ? 1 : 0;
        return Task.CompletedTask;
    }

    #endregion

    /// <summary>Usuários e permissões (seção do próprio painel; cria/edita/exclui na hora).</summary>
    public UsersViewModel Users { get; }

    /// <summary>Aparência do aplicativo.</summary>
    public AppearanceViewModel Appearance { get; }

    public StreamSourcesViewModel Streams { get; }

    public IntegrationViewModel Integration { get; }

    public SystemResetViewModel Reset { get; }

    /// <summary>Só quem pode ver as configurações vê a aba "Geral"; os demais entram direto na
    /// aba "Usuários".</summary>
    public bool GeneralTabVisible => AccessUi.Can("configuracoes.ver");

    #region Backup do banco

    /// <summary>
    /// Tab index bound to the view: 0 is the first tab and 1 is Users, as the tour and LoadAsync
    /// use it.
    /// </summary>
    [ObservableProperty] private int _selectedTab;
    [ObservableProperty] private string _backupRoot = "";
    [ObservableProperty] private bool _backupEnabled;
    [ObservableProperty] private string _backupTime = "";
    [ObservableProperty] private string _backupStatus = "";
    [ObservableProperty] private bool _backupStatusIsError;
    /// <summary>
    /// Changing this re-evaluates CanBackupNow, so the button stays disabled while a run is in
    /// progress.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(BackupNowCommand))]
    private bool _isBackingUp;
    /// <summary>
    /// Null while no tour action has run; holds the tab to restore in EndTour.
    /// </summary>
    private int? _tabBeforeTour;

    // "Iniciar com o Windows": lido do Registro na entrada da tela (StartupRegistration.IsEnabled)
    // e gravado pelo botão junto com as demais configurações.
    [ObservableProperty] private bool _startWithWindows;

    /// <summary>Configurações como estão salvas (última leitura ou último salvamento).</summary>
    private AppSettings _loaded = new();

    /// <summary>
    /// Reads the backups in the saved folder (_loaded.BackupRoot), not in the folder being typed,
    /// and treats the first listed file as the latest. A recorded service error takes precedence
    /// over the listing. Size is bytes / 1,048,576 with one decimal: 5,242,880 bytes shows as 5.0
    /// MB.
    /// </summary>
    private void RefreshBackupStatus()
    {
        IReadOnlyList<BackupFile> files = DatabaseBackupService.List(_loaded.BackupRoot);
        BackupStatusIsError = backup.LastError is not null;
        BackupFile? last = files.FirstOrDefault();
        BackupStatus = backup.LastError is { } error
            ? $"O último backup falhou: {error}"
            : last is null
                ? "Nenhum backup feito ainda nesta pasta."
                : $"Último backup: {last.CreatedLocal:dd/MM/yyyy HH:mm} · {last.SizeBytes / 1_048_576.0:N1} MB · {files.Count} cópia(s) guardada(s) (últimos 30 dias).";
    }

    /// <summary>
    /// Command guard: a manual backup can start only while none is running.
    /// </summary>
    private bool CanBackupNow() => !IsBackingUp;

    [RelayCommand(CanExecute = nameof(CanBackupNow))]
    private async Task BackupNowAsync()
    {
        // Returns without doing anything when the permission check refuses.
        if (!AccessUi.Allow("configuracoes.editar", "Fazer backup agora")) return;
        // O backup grava na pasta salva; uma pasta nova no campo ainda não existe.
        if (!string.Equals(BackupRoot.Trim(), _loaded.BackupRoot, StringComparison.OrdinalIgnoreCase))
        {
            BackupStatus = "Você trocou a pasta de backup: clique em \"Salvar configurações\" antes de fazer o backup.";
            BackupStatusIsError = true;
            return;
        }

        // The busy flag is set before the await so the command is disabled for the whole run; the
        // finally block clears it on success or failure.
        IsBackingUp = true;
        BackupStatus = "Fazendo backup…";
        BackupStatusIsError = false;
        try
        {
            // The "manual" label is passed to the service. After success, RefreshBackupStatus
            // rebuilds the status and error flag from the folder listing and the service's last
            // error.
            BackupResult result = await backup.RunAsync("manual");
            RefreshBackupStatus();
            // Prefixes the run summary to the refreshed status. Elapsed 2.345 s shows as "2.3 s",
            // followed by the file name and its size in MB.
            BackupStatus = $"Backup feito em {result.Elapsed.TotalSeconds:0.0} s: {Path.GetFileName(result.File.Path)} ({result.File.SizeBytes / 1_048_576.0:N1} MB). " + BackupStatus;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Pasta inacessível, arquivo inválido ou erro do SQLite: a falha do backup vira
            // mensagem na tela em vez de erro não tratado do botão.
            BackupStatus = "Não foi possível fazer o backup: " + ex.Message;
            // Only the listed exception types become a message; any other exception still leaves
            // the button re-enabled through the finally block.
            BackupStatusIsError = true;
        }
        finally
        {
            // Runs even after a caught failure, so the command becomes available again.
            IsBackingUp = false;
        }
    }

    [RelayCommand]
    private void OpenBackupFolder()
    {
        // Só pastas absolutas: o campo aceita qualquer texto, e Process.Start num caminho
        // relativo abriria uma pasta dentro da pasta de trabalho do aplicativo.
        string root = BackupRoot.Trim();
        if (!Path.IsPathFullyQualified(root)) return;
        // Creates the folder first, so Explorer opens an empty folder instead of failing on a path
        // that does not exist yet; it uses the field's text, saved or not.
        Directory.CreateDirectory(root);
        // The path is quoted so spaces in it stay part of one argument.
        Process.Start("explorer.exe", $"\"{root}\"");
    }

    #endregion

    #region Saída de áudio padrão

    /// <summary>
    /// The first entry always has a null value, meaning the Windows default output.
    /// </summary>
    public ObservableCollection<Option<string>> OutputDevices { get; } = [];

    [ObservableProperty] private Option<string>? _selectedOutputDevice;
    [ObservableProperty] private string? _outputWarning;
    /// <summary>
    /// Filled in LoadAsync and used only for the conflict check; empty until the screen loads.
    /// </summary>
    private List<AudioInput> _allInputs = [];

    /// <summary>Preenche o combo com as saídas de áudio do Windows.</summary>
    private void LoadOutputDevices(AppSettings s)
    {
        // Cleared on every load so reopening the screen does not duplicate entries.
        OutputDevices.Clear();
        OutputDevices.Add(new Option<string>(null, "Padrão do Windows"));
        try
        {
            foreach (CaptureDeviceInfo d in audioDevices.GetRenderDevices())
                OutputDevices.Add(new Option<string>(d.Id, d.Name));
        }
        catch (COMException)
        {
            // Sem serviço de áudio (máquina sem placa, por exemplo): fica só "Padrão do Windows".
        }
        // Desconectada no momento: preserva a escolha salva na lista em vez de virar padrão.
        string? chosenId = s.OutputDeviceId;
        // A saved id missing from the device list gets a placeholder entry with the "
        // (desconectada)" suffix; SaveAsync strips that suffix before storing the name.
        if (chosenId is not null && OutputDevices.All(o => o.Value != chosenId))
            OutputDevices.Add(new Option<string>(chosenId, s.OutputDeviceName + " (desconectada)"));
        // A null saved id matches the first, null-valued entry; an unmatched id cannot happen
        // after the placeholder, but the fallback is still the first entry.
        SelectedOutputDevice = OutputDevices.FirstOrDefault(o => o.Value == s.OutputDeviceId) ?? OutputDevices[0];
    }

    /// <summary>Avisa quando a saída escolhida (ou a padrão do Windows) conflita com as entradas.</summary>
    partial void OnSelectedOutputDeviceChanged(Option<string>? value)
    {
        // A null choice resolves to the current default render device; if that is also null, no
        // warning is shown.
        string? id = value?.Value ?? audioDevices.GetDefaultRenderId();
        string label = value?.Value is null ? "saída padrão do Windows" : value.Text;
        // The conflict check compares the output with every known input, not only active ones.
        OutputWarning = id is null ? null : AudioOutputService.Conflict(id, label, _allInputs);
    }

    #endregion

    #region Armazenamento

    public IReadOnlyList<Option<ChannelMode>> ChannelModes { get; }
    public IReadOnlyList<Option<int>> SampleRates { get; }
    public IReadOnlyList<Option<int>> Bitrates { get; }

    [ObservableProperty] private string _recordingsRoot = "";
    [ObservableProperty] private string _spotsRoot = "";
    [ObservableProperty] private string _exportsRoot = "";
    /// <summary>
    /// Numeric fields are kept as text so any typed value can be shown; they are parsed in
    /// SaveAsync and in RefreshProjectionAsync.
    /// </summary>
    [ObservableProperty] private string _retentionDays = "";
    [ObservableProperty] private string _diskAlertGb = "";
    [ObservableProperty] private string _videoRetentionDays = "";
    [ObservableProperty] private int _defaultSampleRate;
    [ObservableProperty] private int _defaultBitrateKbps;
    [ObservableProperty] private ChannelMode _defaultChannelMode;
    /// <summary>
    /// Error and SavedMessage share one declaration; a save clears SavedMessage at the start and
    /// Error only when it succeeds.
    /// </summary>
    [ObservableProperty] private string? _error, _savedMessage;

    /// <summary>
    /// Placeholders shown until the first storage refresh finishes.
    /// </summary>
    [ObservableProperty] private string _freeText = "…";
    [ObservableProperty] private string _usedText = "…";
    [ObservableProperty] private string _projectionText = "…";
    [ObservableProperty] private string _projectionDetail = "";
    [ObservableProperty] private bool _projectionExceeds;

    public string RetentionHint => "Mínimo legal: 30 dias. Pastas de dia mais antigas são apagadas automaticamente.";

    /// <summary>
    /// Partial change handlers return void, so the refresh is started and not awaited. The disk
    /// alert field does not trigger it because the projection does not use it.
    /// </summary>
    partial void OnRecordingsRootChanged(string value) => _ = RefreshProjectionAsync();
    partial void OnRetentionDaysChanged(string value) => _ = RefreshProjectionAsync();
    partial void OnVideoRetentionDaysChanged(string value) => _ = RefreshProjectionAsync();

    #endregion

    #region Transcrição

    public IReadOnlyList<Option<string>> TranscriptionModels { get; }

    /// <summary>
    /// "base" is only the value before LoadAsync replaces it with the saved model.
    /// </summary>
    [ObservableProperty] private string _transcriptionModel = "base";
    [ObservableProperty] private bool _autoTranscribe;
    [ObservableProperty] private string _modelStatus = "";
    [ObservableProperty] private bool _modelAvailable;
    [ObservableProperty] private bool _isDownloading;
    [ObservableProperty] private string? _downloadError;

    /// <summary>
    /// Selecting another model re-checks whether its file is already present.
    /// </summary>
    partial void OnTranscriptionModelChanged(string value) => RefreshModelStatus();

    /// <summary>
    /// The size uses decimal megabytes with integer division: 147,951,465 bytes shows as 147 MB.
    /// </summary>
    private void RefreshModelStatus()
    {
        ModelAvailable = TranscriptionService.IsModelAvailable(TranscriptionModel);
        ModelStatus = ModelAvailable
            ? $"Modelo baixado ({new FileInfo(TranscriptionService.ModelPath(TranscriptionModel)).Length / 1_000_000} MB). A transcrição roda neste computador, sem internet."
            : "Modelo não baixado. O download é feito uma única vez, do Hugging Face.";
    }

    [RelayCommand]
    private async Task DownloadModelAsync()
    {
        if (!AccessUi.Allow("configuracoes.editar", "Baixar modelo de transcrição")) return;
        DownloadError = null;
        IsDownloading = true;
        // The id is captured so changing the combo during the download does not change which model
        // is fetched.
        string modelId = TranscriptionModel;
        try
        {
            // Progress<long> reports bytes received; with a UI synchronization context, its
            // callback runs on the UI thread. 52,400,000 bytes shows "Baixando… 52 MB".
            await transcription.DownloadModelAsync(modelId,
                new Progress<long>(bytes => ModelStatus = $"Baixando… {bytes / 1_000_000} MB"));
        }
        catch (OperationCanceledException)
        {
            // Tempo esgotado: a mensagem nomeia a causa (servidor lento) em vez do nome da exceção.
            DownloadError = "Falha no download: o servidor demorou demais para responder. Tente de novo.";
        }
        catch (Exception ex)
        {
            // Any other failure shows the exception message after a fixed prefix.
            DownloadError = "Falha no download: " + ex.Message;
        }
        finally
        {
            // The finally block replaces the progress text with the real availability, whether the
            // download finished or failed.
            IsDownloading = false;
            RefreshModelStatus();
        }
    }

    #endregion

    #region Transcrição contínua

    /// <summary>
    /// Set while code assigns ContinuousTranscription, so loading a saved "on" or reverting a
    /// refusal does not show the confirmation.
    /// </summary>
    private bool _loadingContinuous;
    /// <summary>
    /// Ensures the StatusChanged subscription is added once per view model even though LoadAsync
    /// runs on every screen entry.
    /// </summary>
    private bool _watchingContinuous;

    [ObservableProperty] private bool _continuousTranscription;
    [ObservableProperty] private string _continuousStatus = "";

    /// <summary>Uma caixa por entrada ativa, marcada quando a entrada já tem transcrição contínua.</summary>
    public ObservableCollection<ContinuousInputToggle> ContinuousInputs { get; } = [];

    /// <summary>Ao ligar, confirma com o usuário o custo de processamento; se ele recusar, desliga de novo.</summary>
    partial void OnContinuousTranscriptionChanged(bool value)
    {
        // The prompt appears only when a user turns the option on.
        if (!value || _loadingContinuous) return;
        // The processor count is inserted into the message as a reference for the user.
        int cores = Environment.ProcessorCount;
        // No is the default button; any result other than Yes reverts the checkbox.
        if (System.Windows.MessageBox.Show(
                "A transcrição contínua transcreve, 24 horas por dia, tudo o que é gravado nas emissoras marcadas, usando o Whisper neste computador.\n\nIsso exige MUITO processamento: cada emissora ocupa parte do processador o tempo todo.\n"
                + $"• Este computador tem {cores} processadores lógicos. Referência medida num notebook Core i5 de 4 núcleos, "
                + "modelo \"base\": cerca de 6 s de processamento por minuto de áudio, o que dá umas 4 emissoras com folga (até ~8 usando o processador inteiro).\n• Para mais emissoras, use um computador com mais núcleos ou com placa de vídeo NVIDIA.\n• O ritmo real desta máquina aparece na Situação, depois dos primeiros minutos transcritos.\n\nA gravação e a auditoria continuam com prioridade. Se a transcrição não acompanhar, ela fica atrasada (o atraso e o ritmo medido aparecem na tela Busca).\n\nLigar a transcrição contínua?",
                "Transcrição contínua",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning,
                System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
        {
            // The revert is queued on the dispatcher instead of assigned inside this change
            // handler, and the flag marks that assignment as code-driven.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                _loadingContinuous = true;
                ContinuousTranscription = false;
                _loadingContinuous = false;
            }));
        }
    }

    /// <summary>
    /// Maps the service state to text; any state other than the three named ones is shown as
    /// running. The measured pace is added only once the service reports SecondsPerAudioMinute.
    /// </summary>
    private void RefreshContinuousStatus()
    {
        JaltaBex.Transcription.ContinuousStatus statistics = continuous.Status;
        ContinuousStatus = statistics.State switch
        {
            ContinuousState.Off => "Desligada.",
            ContinuousState.NoModel => "Ligada, mas o modelo de transcrição não foi baixado (acima).",
            ContinuousState.NoInputs => "Ligada, mas nenhuma emissora marcada.",
            _ => $"Funcionando: {statistics.InputCount} emissora(s), {statistics.PendingMinutes} minuto(s) na fila"
                 + (statistics.SecondsPerAudioMinute is { } s
                    ? $"; ritmo medido de {s:0.0} s por minuto de áudio (≈ {statistics.EstimatedCapacity:0.#} emissora(s) em tempo real)."
                    : "."),
        };
    }

    #endregion

    #region Comandos e carregamento

    /// <summary>
    /// The parameter comes from the view; null or any unknown value selects the recordings folder.
    /// </summary>
    [RelayCommand]
    private void Browse(string? target)
    {
        if (!AccessUi.Allow("configuracoes.editar", "Escolher pasta")) return;
        string current = target switch
        {
            "spots" => SpotsRoot,
            "exports" => ExportsRoot,
            "backup" => BackupRoot,
            _ => RecordingsRoot,
        };
        // The dialog starts in the current folder only if it exists; otherwise it uses its own
        // default location.
        var dialog = new OpenFolderDialog { Title = "Escolha a pasta", InitialDirectory = Directory.Exists(current) ? current : null };
        // Cancelling leaves every field unchanged.
        if (dialog.ShowDialog() != true) return;

        // Must match the switch above, so the chosen folder goes back to the same field it started
        // from.
        switch (target)
        {
            case "spots": SpotsRoot = dialog.FolderName; break;
            case "exports": ExportsRoot = dialog.FolderName; break;
            case "backup": BackupRoot = dialog.FolderName; break;
            default: RecordingsRoot = dialog.FolderName; break;
        }
    }

    /// <summary>
    /// Steps run in order: permission, time, integers, validation, folders, startup entry, save,
    /// per-input flags, refresh. Each early return leaves the settings unsaved, though folders
    /// created earlier stay on disk. An exception from settings.SaveAsync is not caught here.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!AccessUi.Allow("configuracoes.editar", "Salvar configurações")) return;
        // Only SavedMessage is cleared here; Error keeps its text until it is overwritten by a new
        // error or cleared after a successful save.
        SavedMessage = null;
        // Accepts "3:00" and "03:00" with an invariant culture; "3h" or "25:00" is rejected.
        if (!TimeOnly.TryParseExact(BackupTime.Trim(), ["H:mm", "HH:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out TimeOnly when))
        {
            Error = "Horário do backup inválido. Use HH:mm, ex.: 03:00.";
            return;
        }
        // int.TryParse uses the current culture: "30" passes, while "30.5" or an empty field fails
        // all three checks together.
        if (!int.TryParse(RetentionDays, out int days) || !int.TryParse(DiskAlertGb, out int alert)
            || !int.TryParse(VideoRetentionDays, out int videoDays))
        {
            Error = "Retenção e alerta de disco devem ser números inteiros.";
            return;
        }

        // Folder paths are trimmed; the output device name drops the "(desconectada)" suffix, and
        // a null device id stores a null name.
        AppSettings updated = new()
        {
            RecordingsRoot = RecordingsRoot.Trim(),
            SpotsRoot = SpotsRoot.Trim(),
            ExportsRoot = ExportsRoot.Trim(),
            BackupRoot = BackupRoot.Trim(),
            BackupEnabled = BackupEnabled,
            BackupTime = when,
            RetentionDays = days,
            VideoRetentionDays = videoDays,
            DiskAlertGb = alert,
            DefaultSampleRate = DefaultSampleRate,
            DefaultBitrateKbps = DefaultBitrateKbps,
            DefaultChannelMode = DefaultChannelMode,
            TranscriptionModel = TranscriptionModel,
            AutoTranscribe = AutoTranscribe,
            ContinuousTranscription = ContinuousTranscription,
            OutputDeviceId = SelectedOutputDevice?.Value,
            OutputDeviceName = SelectedOutputDevice?.Value is null ? null : SelectedOutputDevice.Text.Replace(" (desconectada)", ""),
        };

        // Each validation message goes on its own line in Error.
        IReadOnlyList<string> errors = SettingsService.Validate(updated);
        if (errors.Count > 0)
        {
            Error = string.Join(Environment.NewLine, errors);
            return;
        }

        try
        {
            // All four folders are created before anything is persisted, so a path that cannot be
            // created stops the save.
            foreach (string root in new[] { updated.RecordingsRoot, updated.SpotsRoot, updated.ExportsRoot, updated.BackupRoot })
                Directory.CreateDirectory(root);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Error = "Não foi possível criar a pasta: " + ex.Message;
            return;
        }

        try
        {
            // Writes the Windows startup entry before the settings save; a failure here returns
            // with nothing saved.
            StartupRegistration.Set(StartWithWindows);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            Error = "Não foi possível alterar o \"Iniciar com o Windows\": " + ex.Message;
            return;
        }

        // Compared case-insensitively against _loaded before _loaded is replaced, to pick the
        // message below.
        bool rootChanged = !string.Equals(updated.RecordingsRoot, _loaded.RecordingsRoot, StringComparison.OrdinalIgnoreCase);
        await settings.SaveAsync(updated);

        // Each input's flag is stored with its own awaited call, in list order, after the settings
        // themselves.
        foreach (ContinuousInputToggle toggle in ContinuousInputs)
            await inputs.SetContinuousTranscriptionAsync(toggle.InputId, toggle.IsChecked);
        RefreshContinuousStatus();

        // _loaded changes only after a successful save, so the backup-folder check and status now
        // use the new folder.
        _loaded = updated;
        RefreshBackupStatus();
        Error = null;
        SavedMessage = rootChanged
            ? "Configurações salvas. As gravações foram reiniciadas na nova pasta; os arquivos antigos continuam na pasta anterior."
            : "Configurações salvas.";
        // Measures the recordings folder again, since the root may have changed, and then reruns
        // the projection.
        await RefreshStorageAsync();
    }

    /// <summary>Usado agora (pasta atual), calculado em segundo plano sem bloquear a tela.</summary>
    private long _usedBytes;

    /// <summary>Espaço livre e estimativa de uso: áudio de cada entrada que grava pelos dias de
    /// retenção, mais o vídeo (medido quando houver) pelos dias de retenção de vídeo.</summary>
    private async Task RefreshProjectionAsync()
    {
        // Free space is read for the recordings folder; when unavailable, the projection is still
        // computed but never flagged as exceeding.
        long? free = StorageInfo.FreeBytes(RecordingsRoot);
        FreeText = free is { } f ? StorageInfo.FormatGb(f) : "unidade indisponível";

        // Unparsable retention stops here, leaving the previous projection texts on screen.
        if (!int.TryParse(RetentionDays, out int days)) return;
        // Values below RetentionPolicy.MinimumDays are raised to it for the estimate.
        days = Math.Max(days, RetentionPolicy.MinimumDays);
        // Only inputs that should record count toward the audio estimate.
        List<AudioInput> enabled = (await inputs.GetAllAsync()).Where(i => i.ShouldRecord).ToList();
        long perDay = enabled.Sum(i => RecordingFormat.BytesPerDay(i.BitrateKbps));
        // Video days are clamped to 1..days, and unparsable text counts as 30: with 60 audio days,
        // "90" becomes 60 and "0" becomes 1.
        int videoDays = int.TryParse(VideoRetentionDays, out int parsedVideoDays) ? Math.Clamp(parsedVideoDays, 1, days) : 30;
        Dictionary<int, long> measured = await inputs.GetMeasuredVideoBytesPerDayAsync();
        // A measured daily video size is used when one exists for the input; otherwise the
        // estimate comes from its video mode.
        long videoPerDay = enabled.Where(i => i.RecordsVideo)
            .Sum(i => measured.TryGetValue(i.Id, out long bytes) ? bytes : VideoFormat.BytesPerDay(i.VideoMode));
        // Example: 1 GB of audio a day for 30 days plus 2 GB of video a day for 7 days gives 30 +
        // 14 = 44 GB.
        long total = perDay * days + videoPerDay * videoDays;

        ProjectionText = StorageInfo.FormatGb(total);
        ProjectionDetail = enabled.Count == 0
            ? "Nenhuma entrada habilitada."
            : $"{enabled.Count} entrada(s) · {StorageInfo.FormatGb(perDay)} por dia · {days} dias"
              + (videoPerDay > 0 ? $" · vídeo {StorageInfo.FormatGb(videoPerDay)} por dia · {videoDays} dias" : "");
        // The current folder usage is added to free space because the projection is a total for
        // the folder, which already holds those bytes.
        ProjectionExceeds = free.HasValue && total > free.Value + _usedBytes;
    }

    /// <summary>Uso atual da pasta de gravações, seguido da projeção.</summary>
    private async Task RefreshStorageAsync()
    {
        // The root is captured before the await so the size belongs to the folder that was current
        // when the refresh started.
        string root = RecordingsRoot;
        UsedText = "calculando…";
        // The directory walk runs on the thread pool so large folders do not freeze the screen.
        _usedBytes = await Task.Run(() => StorageInfo.DirectorySize(root));
        UsedText = StorageInfo.FormatGb(_usedBytes);
        await RefreshProjectionAsync();
    }

    /// <summary>Entrada na tela: busca as configurações e preenche os campos.</summary>
    public async Task LoadAsync()
    {
        // Users loads for everyone; the visibility notification then makes bindings re-read the
        // permission.
        await Users.LoadAsync();
        OnPropertyChanged(nameof(GeneralTabVisible));
        // Without permission, the other sections and settings are not loaded at all.
        if (!GeneralTabVisible)
        {
            // Quem não pode ver as configurações entra direto na aba "Usuários".
            SelectedTab = 1;
            return;
        }
        await Streams.LoadAsync();
        await Integration.LoadAsync();
        AppSettings s = await settings.GetAsync();
        _loaded = s;
        // Inputs are loaded before the output devices, because selecting a device runs the
        // conflict check that reads this list.
        _allInputs = await inputs.GetAllAsync();
        StartWithWindows = StartupRegistration.IsEnabled();
        LoadOutputDevices(_loaded);
        // Setting this field, and later the two retention fields, starts unawaited projection
        // refreshes; the awaited refresh at the end runs after the folder size is known.
        RecordingsRoot = s.RecordingsRoot;
        SpotsRoot = s.SpotsRoot;
        ExportsRoot = s.ExportsRoot;
        BackupRoot = s.BackupRoot;
        BackupEnabled = s.BackupEnabled;
        // Shown in 24-hour HH:mm, the same form SaveAsync parses back.
        BackupTime = s.BackupTime.ToString("HH:mm");
        // Runs after _loaded is set, so the status reflects the saved backup folder.
        RefreshBackupStatus();
        RetentionDays = s.RetentionDays.ToString();
        DiskAlertGb = s.DiskAlertGb.ToString();
        VideoRetentionDays = s.VideoRetentionDays.ToString();
        DefaultSampleRate = s.DefaultSampleRate;
        DefaultBitrateKbps = s.DefaultBitrateKbps;
        DefaultChannelMode = s.DefaultChannelMode;
        TranscriptionModel = s.TranscriptionModel;
        AutoTranscribe = s.AutoTranscribe;
        // Called explicitly because the change handler does not run when the saved model equals
        // the current value.
        RefreshModelStatus();

        // The flag stops a saved "on" from showing the confirmation dialog.
        _loadingContinuous = true;
        ContinuousTranscription = s.ContinuousTranscription;
        _loadingContinuous = false;

        // Lista as entradas ativas, cada uma marcada conforme a transcrição contínua salva.
        ContinuousInputs.Clear();
        // Only active inputs get a checkbox, each starting from its stored continuous flag.
        foreach (AudioInput input in (await inputs.GetAllAsync()).Where(i => i.IsActive))
            ContinuousInputs.Add(new ContinuousInputToggle(input.Id, input.Name) { IsChecked = input.ContinuousTranscription });

        RefreshContinuousStatus();

        // Acompanha o estado do serviço enquanto a tela estiver aberta.
        if (!_watchingContinuous)
        {
            _watchingContinuous = true;
            System.Windows.Threading.Dispatcher ui = System.Windows.Application.Current.Dispatcher;
            // The event may be raised off the UI thread, so the refresh is queued on the UI
            // dispatcher.
            continuous.StatusChanged += (_, _) => ui.BeginInvoke(RefreshContinuousStatus);
        }

        // Awaited last, so the size and projection use the folder and retention values loaded
        // above.
        await RefreshStorageAsync();
    }

    #endregion
}
