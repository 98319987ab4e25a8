namespace JaltaBex.Core.Entities;

/// <summary>Um arquivo de vídeo gravado de uma entrada (placa de captura ou streaming com vídeo).</summary>
public class VideoSegment
{
    public long Id { get; set; }
    public int AudioInputId { get; set; }
    public AudioInput? AudioInput { get; set; }

    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }

    public string RelativePath { get; set; } = "";
    public long SizeBytes { get; set; }
    public SegmentStatus Status { get; set; }

    public string? Sha256 { get; set; }
    public string? ChainHash { get; set; }
}
