using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using JaltaBex.Audio;
using JaltaBex.Core;
using JaltaBex.Core.Entities;

namespace JaltaBex.App.ViewModels;

public partial class RecorderCardViewModel : ObservableObject
{
    private readonly InputRecorder? _recorder;
    private double _displayLevel;

    /// <summary>Nível de áudio do dispositivo, 0..1, para a barra.</summary>
    [ObservableProperty] private double _level;

    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private string _nowPlaying;
    [ObservableProperty] private System.Windows.Media.ImageSource? _preview;

    /// <summary>Prévia de vídeo presente: cartão de captura ou entrada com vídeo.</summary>
    [ObservableProperty] private bool _hasVideo;

    /// <summary>Cartão de captura: a prévia de vídeo existe mesmo parado.</summary>
    private readonly bool _isCaptureCard;

    /// <summary>Frame da prévia — um único WriteableBitmap reutilizado a cada
    /// ciclo, gravado in-place.</summary>
    private WriteableBitmap? _frame;
    private byte[]? _frameBytes;
    /// <summary>Feed que <see cref="_lastFrame"/> acompanha — feed novo
    /// (regravação, cartão reiniciado) exige recomeçar do frame zero.</summary>
    private LiveVideoFeed? _feed;
    private long _lastFrame;

    /// <summary>Entrada em monitoramento, tocando no alto-falante.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CueToolTip))]
    private bool _isCueOn;

    private readonly DateTime? _sessionEndsLocal;

    public string CueToolTip => IsCueOn ? "Parar de ouvir" : "Ouvir";

    /// <summary>O texto de estado por extenso: "Gravando", "Sem sinal",
    /// "Fora da faixa"…</summary>
    [ObservableProperty] private string _stateText = "";
    /// <summary>Cor do indicador de estado: ok, warn, error ou idle.</summary>
    [ObservableProperty] private string _stateKind = "";
    /// <summary>Texto de apoio mutável: formato fixo ou arquivo atual.</summary>
    [ObservableProperty] private string _detail = "";

    public RecorderCardViewModel(
        AudioInput input, InputRecorder? recorder, DateTime? sessionEndsUtc = null)
    {
        _recorder = recorder;
        // Turno de demonstração: quando termina, em horário local — o
        // texto de apoio mostra "Demonstração: para às 11:30".
        _sessionEndsLocal = sessionEndsUtc?.ToLocalTime();
        InputId = input.Id;
        Name = input.Name;
        DeviceName = input.DeviceName;
        var format = $"{input.SampleRate / 1000.0:0.##} kHz · {input.BitrateKbps} kbps · {ChannelModeText(input.ChannelMode)}";
        var source = input.SourceType switch
        {
            AudioSourceType.Loopback => " · loopback",
            AudioSourceType.Stream => input.IsVideoStream
                ? " · streaming · vídeo " + VideoFormat.ModeName(input.VideoMode)
                : " · streaming",
            AudioSourceType.Video => " · vídeo " + VideoFormat.ModeName(input.VideoMode),
            _ => ""
        };
        Format = format + source;
        _isCaptureCard = input.IsCaptureCard;
        // Cartão de captura: a pré-visualização existe mesmo parado. Sempre
        // que houver feed de vídeo, a prévia aparece.
        HasVideo = _isCaptureCard;
        // Fills the state, detail and preview right away so the card does not start out blank
        // before the first periodic refresh.
        Refresh();
    }

    public int InputId { get; }
    public string Name { get; }
    public string DeviceName { get; }
    public string Format { get; }
    public bool IsRunning => _recorder is not null;
    public string ToggleText => IsRunning ? "Parar" : "Gravar";
    public string ToggleGlyph => IsRunning ? "\uE71A" : "\uE7C8";

    public void Refresh()
    {
        if (_recorder is null)
        {
            // With no recorder the decay memory is cleared too, so a restarted recorder's bar
            // starts from zero instead of decaying from the old level.
            Level = _displayLevel = 0;
            IsActive = false;
            NowPlaying = null;
            Preview = null;
            StateText = "Parado";
            StateKind = "idle";
            Detail = "Gravação parada";
            return;
        }
        var p = _recorder.Peak;
        // Maps the peak to a -60..0 dB scale and then to 0..1 for the bar. A peak of 0.1 is -20
        // dB, giving (−20+60)/60 ≈ 0.67; zero or anything under -60 dB gives 0, a full-scale peak
        // gives 1.
        var db = p > 0 ? 20 * Math.Log10(p) : -60;
        var raw = Math.Clamp((db + 60) / 60, 0, 1);
        // Peak hold with decay: a new reading replaces the shown level only when it is higher;
        // otherwise the bar falls to 88% of its last value per refresh, so brief peaks stay
        // visible instead of flickering.
        _displayLevel = Math.Max(raw, _displayLevel * 0.88);
        Level = _displayLevel;
        var state = _recorder.State;
        NowPlaying = _recorder.NowPlaying;
        // Capture cards keep the preview area even without a live feed; other inputs show it only
        // while a feed exists.
        HasVideo = _isCaptureCard || _recorder.LiveVideo is not null;
        if (HasVideo) RefreshPreview(); else Preview = null;
        IsActive = state is RecorderState.Recording or RecorderState.NoSignal;
        (StateText, StateKind) = state switch
        {
            RecorderState.Recording => ("Gravando", "ok"),
            RecorderState.NoSignal => ("Sem sinal", "warn"),
            RecorderState.Starting => ("Iniciando…", "idle"),
            RecorderState.Error => ("Erro", "error"),
            RecorderState.OutOfWindow => ("Fora da faixa", "idle"),
            _ => ("Parado", "idle")
        };
        // Gravando com vídeo presente mas sem imagem boa: aponta na linha de estado.
        if (state == RecorderState.Recording)
        {
            // Video warnings override "Gravando" only in the Recording state; in other states the
            // plain state text stays.
            var health = _recorder.VideoHealth.Problem;
            if (health != VideoProblem.None)
            {
                StateText = health == VideoProblem.Black ? "Tela preta"
                    : health == VideoProblem.Frozen ? "Imagem congelada" : "Sem imagem";
                StateKind = "warn";
            }
        }
        // O texto de apoio alterna conforme o estado. Em "Fora da faixa" mostra o
        // próximo momento em que a entrada volta a gravar.
        var now = DateTime.Now;
        var next = _recorder.NextWindowChangeLocal;
        // Outside the schedule, the detail shows only the restart time; buffer, stop time and demo
        // prefix are skipped by the early return.
        if (state == RecorderState.OutOfWindow)
        {
            Detail = next is { } restart
                ? "Volta a gravar " + RecordingPlan.DescribeWhen(restart, now)
                : "Nenhuma faixa de horário cadastrada";
            return;
        }
        Detail = state == RecorderState.Error
            ? _recorder.LastError ?? "Falha no dispositivo"
            : _recorder.CurrentSegmentStartUtc is { } arquivo
                ? $"Arquivo {SegmentClock.SegmentMinute(arquivo).ToLocalTime():HH-mm}.mp3 · {_recorder.DeviceFormat}"
                : _recorder.DeviceFormat ?? "";
        // Buffer de espera da estação: segundos pendentes sobre a capacidade.
        if (_recorder.StreamBufferedSeconds is { } pending && _recorder.StreamBufferSize is { } capacity)
        {
            Detail += $" · buffer {pending:0.0}/{capacity:0} s";
        }
        // While recording, the next window change is the moment recording stops.
        if ((state == RecorderState.Recording || state == RecorderState.NoSignal) && next is { } stop)
        {
            Detail += " · até " + RecordingPlan.DescribeWhen(stop, now);
        }
        // Turno de demonstração: o horário de parada vai junto com o estado,
        // em qualquer estado — gravando, aguardando, com erro.
        if (_sessionEndsLocal is { } endsLocal)
        {
            // Prefixed last so the demo end time leads the detail in every state that reaches
            // here.
            Detail = $"Demonstração: para às {endsLocal:HH:mm} · {Detail}";
        }
    }

    /// <summary>Copia o último frame para WPF. WritePixels num único
    /// WriteableBitmap reutilizado; nunca cria outro ImageSource.</summary>
    private void RefreshPreview()
    {
        var feed = _recorder?.LiveVideo;
        if (feed is null)
        {
            Preview = null;
            return;
        }
        if (feed != _feed)
        {
            _feed = feed;
            // A new feed numbers its frames from zero again, so the counter restarts; keeping the
            // old count would make TryCopyLatest treat the new feed's frames as already seen.
            _lastFrame = 0;
        }
        // Buffer sized for one 256×144 Bgr24 frame, 3 bytes per pixel: 110,592 bytes. It and the
        // bitmap below must agree on these dimensions.
        _frameBytes ??= new byte[LiveVideoFeed.FrameBytes];
        // False means there is no frame newer than _lastFrame; the bitmap keeps showing the
        // previous image untouched.
        if (!feed.TryCopyLatest(_frameBytes, ref _lastFrame)) return;
        _frame ??= new WriteableBitmap(LiveVideoFeed.Width, LiveVideoFeed.Height, 96, 96, PixelFormats.Bgr24, null);
        // Stride is the width times 3 bytes, since Bgr24 rows here have no padding.
        _frame.WritePixels(new Int32Rect(0, 0, LiveVideoFeed.Width, LiveVideoFeed.Height), _frameBytes, LiveVideoFeed.Width * 3, 0);
        // Preview is assigned only the first time or after being cleared, so the binding is not
        // re-notified each frame; the in-place WritePixels already updates the shown image.
        if (!ReferenceEquals(Preview, _frame)) Preview = _frame;
    }

    public static string ChannelModeText(ChannelMode mode) => mode switch
    {
        ChannelMode.Stereo => "Estéreo",
        ChannelMode.Left => "Canal L",
        ChannelMode.Right => "Canal R",
        _ => "Mono",
    };
}
