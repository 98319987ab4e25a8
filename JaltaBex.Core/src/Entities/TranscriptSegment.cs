namespace JaltaBex.Core.Entities;

/// <summary>Uma frase da transcrição contínua de uma entrada.</summary>
public class TranscriptSegment
{
    public long Id { get; set; }
    public int AudioInputId { get; set; }
    public AudioInput? AudioInput { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public string Text { get; set; } = "";
}
