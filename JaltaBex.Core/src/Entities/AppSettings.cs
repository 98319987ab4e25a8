namespace JaltaBex.Core.Entities;

/// <summary>Configuração geral do programa (linha única, Id 1).</summary>
public class AppSettings
{
    public int Id { get; set; } = 1;

    public string RecordingsRoot { get; set; } = "";
    public string SpotsRoot { get; set; } = "";
    public string ExportsRoot { get; set; } = "";
    public string BackupRoot { get; set; } = "";

    /// <summary>Dias que o áudio gravado fica guardado (mínimo legal de 30).</summary>
    public int RetentionDays { get; set; } = 90;
    public int VideoRetentionDays { get; set; } = 30;
    public int DiskAlertGb { get; set; } = 20;

    // Formato padrão das entradas novas.
    public int DefaultSampleRate { get; set; } = RecordingFormat.DefaultSampleRate;
    public int DefaultBitrateKbps { get; set; } = RecordingFormat.DefaultBitrateKbps;
    public ChannelMode DefaultChannelMode { get; set; } = ChannelMode.Mono;

    // Saída de áudio para ouvir ao vivo e tocar gravações.
    public string? OutputDeviceId { get; set; }
    public string? OutputDeviceName { get; set; }

    /// <summary>Modelo do Whisper: tiny, base ou small.</summary>
    public string TranscriptionModel { get; set; } = "base";
    public bool AutoTranscribe { get; set; }
    public bool ContinuousTranscription { get; set; }

    public bool BackupEnabled { get; set; } = true;
    public TimeOnly BackupTime { get; set; } = new(3, 0);
}
