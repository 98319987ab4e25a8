namespace JaltaBex.Core.Entities;

/// <summary>
/// Uma entrada gravada: dispositivo de captura, saída do sistema, placa de vídeo ou fonte de
/// streaming, com o formato do MP3 e o plano de gravação.
/// </summary>
public class AudioInput
{
    public int Id { get; set; }
    public string Name { get; set; } = "";

    /// <summary>Pasta das gravações, gerada do nome e única entre as entradas.</summary>
    public string FolderName { get; set; } = "";

    public AudioSourceType SourceType { get; set; } = AudioSourceType.Capture;
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";

    public int SampleRate { get; set; } = RecordingFormat.DefaultSampleRate;
    public int BitrateKbps { get; set; } = RecordingFormat.DefaultBitrateKbps;
    public ChannelMode ChannelMode { get; set; } = ChannelMode.Mono;

    /// <summary>Ligada pelo usuário (liga/desliga a gravação).</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>Falso quando a entrada foi desativada (sai da gravação, das listas e da API).</summary>
    public bool IsActive { get; set; } = true;

    public int SortOrder { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    public bool ContinuousTranscription { get; set; }

    public RecordingMode RecordingMode { get; set; } = RecordingMode.Always;
    public List<RecordingSlot> RecordingSlots { get; set; } = [];

    public int? StreamSourceId { get; set; }
    public StreamSource? StreamSource { get; set; }

    // Placa de captura (DirectShow): o dispositivo de vídeo e o de áudio que o acompanha.
    public string? VideoDevice { get; set; }
    public string? CaptureAudioDevice { get; set; }
    public VideoMode VideoMode { get; set; }

    // Avisos de falha de imagem ligados por entrada.
    public bool AlertNoImage { get; set; } = true;
    public bool AlertBlack { get; set; } = true;
    public bool AlertFrozen { get; set; } = true;

    public List<Segment> Segments { get; set; } = [];

    /// <summary>Deve gravar: ativa e ligada.</summary>
    public bool ShouldRecord => IsActive && IsEnabled;

    public string DisplayName => IsActive ? Name : Name + " (desativada)";

    public bool IsCaptureCard => SourceType == AudioSourceType.Video;

    public bool IsVideoStream => SourceType == AudioSourceType.Stream
        && StreamSource is { } s && (s.IsYouTube || s.MediaKind.HasFlag(StreamMediaKind.Video));

    /// <summary>Streaming cuja fonte entrega só vídeo: não há áudio para auditar.</summary>
    public bool IsVideoOnly => SourceType == AudioSourceType.Stream && StreamSource is { MediaKind: StreamMediaKind.Video };

    public bool RecordsVideo => (IsCaptureCard || IsVideoStream) && VideoMode != VideoMode.Off;

    /// <summary>DeviceId de uma entrada de streaming: derivado da fonte vinculada.</summary>
    public static string StreamDeviceId(int streamSourceId) => $"stream:{streamSourceId}";

    /// <summary>DeviceId de uma placa de captura: derivado do nome DirectShow do vídeo.</summary>
    public static string VideoDeviceId(string dshowName) => $"video:{dshowName}";
}
