namespace JaltaBex.Core.Entities;

/// <summary>Um arquivo MP3 gravado de uma entrada.</summary>
public class Segment
{
    public long Id { get; set; }
    public int AudioInputId { get; set; }
    public AudioInput? AudioInput { get; set; }

    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }

    /// <summary>Caminho relativo à pasta de gravações (RecordingPaths).</summary>
    public string RelativePath { get; set; } = "";
    public long SizeBytes { get; set; }
    public SegmentStatus Status { get; set; }
    public SegmentTranscription Transcription { get; set; } = SegmentTranscription.Pending;

    // Integridade: SHA-256 do arquivo e o encadeamento com o segmento anterior (hex).
    public string? Sha256 { get; set; }
    public string? ChainHash { get; set; }
}
