/*
 * Plays one recorded window of an audio input through an AbPlayer, optionally paired with the
 * decoded spot file so the user can switch between detected and original audio. LoadAsync fetches
 * settings, the recording and the spot audio, then opens an output device, builds 600 waveform
 * peaks and the highlight fractions, and starts playback. A version counter lets only the latest
 * load publish its results. An 80 ms render-priority timer pulls the position from the player,
 * while player state changes are posted to the UI dispatcher into SyncState. A separate check on
 * the same window decides whether a video can be offered, and OpenVideoAsync joins those parts
 * into a temporary clip.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using JaltaBex.App.Views;
using JaltaBex.Audio;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Matching;
using JaltaBex.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JaltaBex.App.ViewModels;

/// <summary>O reprodutor de um trecho gravado — veiculação ou testemunhal: A/B ao vivo, a curva de
/// amplitude com o trecho da comparação marcado, Reproduzir, 5 s, Sair.</summary>
public partial class PlayerViewModel : ObservableObject
{
    /// <summary>
    /// One rate is passed to the recording loader, the spot decoder and the player, so both buffers
    /// share the same sample scale.
    /// </summary>
    private const int Rate = 22050;

    /// <summary>
    /// Padding on each side of a detected spot; a 30 s spot detected at 10:00:00 loads 09:59:55 to
    /// 10:00:35, a 40 s window.
    /// </summary>
    private static readonly TimeSpan Margin = TimeSpan.FromSeconds(5);

    private readonly AbPlayer _player = new();
    private readonly RecordingWindowLoader _loader;
    private readonly SettingsService _settings;
    private readonly PreviewPlayer _preview;
    private double _position;
    /// <summary>
    /// Incremented by each LoadAsync; a continuation compares its captured copy with this field to
    /// learn whether a newer load has started.
    /// </summary>
    private int _loadVersion;

    [ObservableProperty]
    private bool _isLoaded;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isPlaying;

    [ObservableProperty]
    private bool _hasOriginal;

    [ObservableProperty]
    private string _title = "";

    [ObservableProperty]
    private string _subtitle = "";

    [ObservableProperty]
    private string _positionText = "0:00";

    [ObservableProperty]
    private string _durationText = "0:00";

    [ObservableProperty]
    private float[]? _peaks;

    /// <summary>
    /// Highlight bounds are fractions of the window length; -1 on both means no highlight is drawn.
    /// </summary>
    [ObservableProperty]
    private double _highlightStart = -1;

    [ObservableProperty]
    private double _highlightEnd = -1;

    [ObservableProperty]
    private string? _error;

    private readonly AudioOutputService _output;

    [ObservableProperty]
    private int _volume;

    private readonly VideoClipService _videos;

    [ObservableProperty]
    private bool _hasVideo;

    /// <summary>
    /// The window currently shown; CheckVideoAsync matches its answer against it, OpenVideoAsync
    /// reads it, and Close clears it.
    /// </summary>
    private (int InputId, DateTime Start, DateTime End)? _range;

    /// <summary>
    /// Debounce timer for saving the volume preference.
    /// </summary>
    private readonly DispatcherTimer _saveVolume = new() { Interval = TimeSpan.FromMilliseconds(600) };

    public PlayerViewModel(
        RecordingWindowLoader loader,
        SettingsService settings,
        PreviewPlayer preview,
        AudioOutputService output,
        VideoClipService videos)
    {
        _videos = videos;
        _output = output;
        _loader = loader;
        _settings = settings;
        _preview = preview;
        Volume = UiPreferences.Load().PlayerVolume;

        _saveVolume.Stop();
        // The tick stops the timer, so each burst of changes saves once; Volume is copied to a
        // local before the update lambda runs.
        _saveVolume.Tick += (_, _) =>
        {
            _saveVolume.Stop();
            var volume = Volume;
            UiPreferences.Update(p => p.PlayerVolume = volume);
        };
        var ui = Application.Current.Dispatcher;
        // SyncState is posted through the dispatcher captured here, so bound properties change
        // only on the UI thread.
        _player.StateChanged += (_, _) => ui.BeginInvoke(SyncState);

        // This timer is never stopped; Tick returns early while nothing is loaded.
        var timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(80) };
        timer.Tick += (_, _) => Tick();
        timer.Start();
    }

    partial void OnVolumeChanged(int value)
    {
        // The 0–100 slider value is scaled to 0–1 for both the A/B player and the spot preview.
        _player.Volume = value / 100f;
        _preview.Volume = value / 100f;
        _saveVolume.Stop();
        // Restarting the timer delays the save until 600 ms after the last change, so dragging
        // from 40 to 80 writes only 80.
        _saveVolume.Start();
    }

    /// <summary>Onde estamos na reprodução, de 0 a 1. Lê e escreve.</summary>
    public double Position
    {
        get => _position;
        set
        {
            // Writes within 0.0001 of the current fraction are dropped, so a value that only
            // echoes Tick's own update does not seek the player.
            if (Math.Abs(value - _position) < 0.0001)
            {
                return;
            }

            _position = value;
            // The fraction is turned into seconds; 0.25 of a 40 s window seeks to 10 s.
            _player.PositionSeconds = value * _player.DurationSeconds;
            OnPropertyChanged();
        }
    }

    /// <summary>O segmento em reprodução, entre o que foi detectado e o áudio original.</summary>
    public bool UseOriginal
    {
        // No backing field: the value lives in the player, and SyncState raises the change so the
        // UI follows it.
        get => _player.UseOriginal;
        set
        {
            _player.UseOriginal = value;
            OnPropertyChanged();
        }
    }

    /// <summary>Abre o reprodutor na comparação de um item: a gravação que contém o spot, com o trecho
    /// destacado na curva de onde caía na janela — e o áudio original, para alternar com o detectado.
    /// O destaque é o trecho real do spot quando a comparação dá, e — para o que ficou fora dela ou sem
    /// áudio original — o intervalo do próprio resultado.</summary>
    public async Task LoadAuditAsync(ScheduleItem item)
    {
        var spot = item.Spot;
        // With a detection, the expected time is the detection and the window is padded by Margin
        // on both sides; otherwise the scheduled time is used with AuditRules.StrictWindow.
        var (expectedUtc, (start, end)) = item.Result is { DetectedUtc: { } detected }
            ? (detected, (detected - Margin, detected.AddSeconds(spot.DurationSeconds) + Margin))
            : (item.ScheduledUtc, AuditRules.StrictWindow(item, spot.DurationSeconds));
        var status = StatusText.For(item, DateTime.UtcNow).Text;

        // Live reads have no spot file to compare, so they load as a plain recording with the
        // detected span as highlight.
        if (spot.IsLiveRead)
        {
            var detectedEnd = item.Result?.DetectedEndUtc;
            // The window is widened to the detected end only when both ends exist and the end is
            // later; otherwise the window chosen above stays.
            if (item.Result?.DetectedUtc is { } detectedStart && detectedEnd is { } realEnd && realEnd > detectedStart)
            {
                start = detectedStart - Margin;
                end = realEnd + Margin;
            }

            await LoadRecordingAsync(
                spot.Name,
                $"Testemunhal · {item.AudioInput?.Name} · {item.ScheduledUtc.ToLocalTime():dd/MM HH:mm:ss} · {status}",
                item.AudioInputId,
                start,
                end,
                item.Result?.DetectedUtc,
                detectedEnd);
            return;
        }

        // The original is placed at expectedUtc minus start, which is exactly 5 s when a detection
        // exists.
        await LoadAsync(
            spot.Name,
            $"{item.AudioInput?.Name} · {item.ScheduledUtc.ToLocalTime():dd/MM HH:mm:ss} · {status}",
            item.AudioInputId,
            start,
            end,
            spot.FileName,
            (expectedUtc - start).TotalSeconds,
            spot.DurationSeconds);
    }

    /// <summary>Abre o reprodutor num trecho de uma entrada, sem comparação — a gravação na hora certa,
    /// para conferir uma citação ou ver o que estava no ar.</summary>
    public Task LoadRecordingAsync(string title, string subtitle, int inputId, DateTime startUtc,
        DateTime endUtc, DateTime? highlightFromUtc = null, DateTime? highlightToUtc = null) =>
        LoadAsync(title, subtitle, inputId, startUtc, endUtc, null, 0, 0, highlightFromUtc, highlightToUtc);

    private async Task LoadAsync(string title, string subtitle, int inputId, DateTime start, DateTime end,
        string? spotFile, double originalOffset, double spotSeconds,
        DateTime? highlightFromUtc = null, DateTime? highlightToUtc = null)
    {
        // Only the latest load may apply its results; an earlier one finishing later is discarded.
        var version = ++_loadVersion;
        // Playing the segment and the spot at the same time makes no sense.
        _preview.Stop();   // reproduzir o trecho e o spot ao mesmo tempo não faz sentido.
        _player.Unload();
        IsLoading = true;
        IsLoaded = false;
        HasVideo = false;
        Error = null;
        Title = title;
        Subtitle = subtitle;
        // _range is set before the video check starts, so that check compares its answer with this
        // window.
        _range = (inputId, start, end);
        // The check runs without being awaited; it catches its own IO and invalid-operation
        // errors.
        _ = CheckVideoAsync(inputId, start, end);

        try
        {
            var settings = await _settings.GetAsync();
            var recording = await _loader.LoadAsync(inputId, start, end, settings.RecordingsRoot, Rate);
            var samples = recording.Samples;
            // Without a spot file the original is an empty array.
            var original = spotFile == null
                ? []
                : await Task.Run(() => AudioDecoder.DecodeMono(Path.Combine(settings.SpotsRoot, spotFile), Rate));

            var device = await _output.OpenDeviceAsync();
            // If a newer load began during the awaits, the device just opened is disposed instead
            // of going to the player.
            if (version != _loadVersion)
            {
                device.Dispose();
                return;
            }

            _player.Load(samples, original, Rate, originalOffset, device);
            // 600 peaks are computed off the UI thread for the amplitude curve.
            var peaks = await Task.Run(() => AudioDecoder.Peaks(samples, 600));
            // Checked again because the peak computation awaited, and a newer load may have
            // started meanwhile.
            if (version != _loadVersion)
            {
                return;
            }

            Peaks = peaks;

            var duration = (end - start).TotalSeconds;
            if (spotFile != null)
            {
                // Offset 5 s and a 30 s spot in a 40 s window give 0.125 to 0.875; this branch
                // does not clamp.
                HighlightStart = originalOffset / duration;
                HighlightEnd = (originalOffset + spotSeconds) / duration;
            }
            else if (highlightFromUtc is { } from && highlightToUtc is { } to)
            {
                // Bounds outside the window are clamped; a highlight starting before the window
                // begins at 0.
                HighlightStart = Math.Clamp((from - start).TotalSeconds / duration, 0, 1);
                HighlightEnd = Math.Clamp((to - start).TotalSeconds / duration, 0, 1);
            }
            else
            {
                HighlightStart = HighlightEnd = -1;
            }

            HasOriginal = spotFile != null;
            // Each load starts on the detected side.
            UseOriginal = false;
            DurationText = Format(_player.DurationSeconds);
            IsLoaded = true;
            _player.Play();
        }
        catch (AudioOutputException ex)
        {
            // Errors from a superseded load are dropped so they do not overwrite the newer load's
            // state.
            if (version == _loadVersion)
            {
                Error = ex.Message;
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException)
        {
            if (version == _loadVersion)
            {
                Error = "Não foi possível carregar o áudio: " + ex.Message;
            }
        }
        finally
        {
            // Only the latest load clears IsLoading and syncs, so a stale load cannot hide a newer
            // load's progress.
            if (version == _loadVersion)
            {
                IsLoading = false;
                SyncState();
            }
        }
    }

    [RelayCommand]
    private void TogglePlay() => _player.TogglePlay();

    [RelayCommand]
    private void Back() => _player.PositionSeconds = Math.Max(0, _player.PositionSeconds - 5);

    [RelayCommand]
    private void Forward() => _player.PositionSeconds = Math.Min(_player.DurationSeconds, _player.PositionSeconds + 5);

    [RelayCommand]
    private void ToggleAb() => UseOriginal = !UseOriginal;   // compara o detectado com o áudio original do comercial.

    /// <summary>O trecho tem o vídeo por baixo? Se tem, oferece-se abrir o vídeo do mesmo trecho.</summary>
    private async Task CheckVideoAsync(int inputId, DateTime start, DateTime end)
    {
        try
        {
            var parts = await _videos.GetPartsAsync(inputId, start, end);
            // If the window was replaced or closed while the check ran, the answer is discarded.
            if (_range is (var id, var windowStart, var windowEnd) && id == inputId && windowStart == start && windowEnd == end)
            {
                HasVideo = parts.Count > 0;   // o trecho já pode ter sido trocado enquanto se perguntava.
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            // Sem como saber, oferece-se só o áudio; abrir o vídeo se tenta e dá o erro na janela dele.
        }
    }

    [RelayCommand]
    private async Task OpenVideoAsync()
    {
        if (_range is not (var inputId, var start, var end))
        {
            return;
        }

        // The absolute time at the current play position, so the video starts where the audio was.
        var at = start + TimeSpan.FromSeconds(_player.PositionSeconds);
        if (_player.IsPlaying)
        {
            _player.TogglePlay();   // pausa o áudio antes de abrir a janela de vídeo.
        }

        var window = new VideoPlayerWindow { Owner = Application.Current.MainWindow };
        window.ShowLoading(Title, Subtitle);
        window.Show();

        try
        {
            var parts = await _videos.GetPartsAsync(inputId, start, end);
            // A new GUID gives each clip its own name inside a JaltaBex folder under the temp
            // path.
            var temp = Path.Combine(Path.GetTempPath(), "JaltaBex", $"video-{Guid.NewGuid():N}.ts");
            Directory.CreateDirectory(Path.GetDirectoryName(temp)!);

            var clip = await VideoClipService.JoinAsync(parts, temp);
            // If the window was closed before the join finished, the clip is deleted instead of
            // played.
            if (window.IsLoaded)
            {
                window.Play(clip, at);
            }
            else
            {
                File.Delete(temp);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            window.ShowError(ex.Message);
        }
    }

    [RelayCommand]
    private void Close()
    {
        // Volume and its saved preference are left untouched.
        _player.Unload();
        IsLoaded = false;
        HasVideo = false;
        _range = null;
        Peaks = null;
        Title = Subtitle = "";
        Error = null;
    }

    private void Tick()
    {
        if (!IsLoaded)
        {
            return;
        }

        var duration = _player.DurationSeconds;
        var seconds = _player.PositionSeconds;
        // The field is written directly, bypassing the setter, so the update does not seek; the
        // notification is raised by hand.
        _position = duration > 0 ? seconds / duration : 0;
        OnPropertyChanged(nameof(Position));
        PositionText = Format(seconds);
    }

    private void SyncState()
    {
        IsPlaying = _player.IsPlaying;
        // The error text is refreshed on each sync while the player reports a failure.
        if (_player.LastError is { } failure)
        {
            Error = "A reprodução parou: " + failure;
        }

        OnPropertyChanged(nameof(UseOriginal));
    }

    private static string Format(double seconds)
    {
        var ts = TimeSpan.FromSeconds(seconds);
        // Hours appear only from 3600 s: 75 s gives "1:15", 3725 s gives "1:02:05".
        return ts.ToString(seconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
    }
}
