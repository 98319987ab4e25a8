namespace JaltaBex.Core.Entities;

/// <summary>Um spot (áudio gravado, auditado por impressão digital) ou um testemunhal (lido ao vivo).</summary>
public class Spot
{
    public int Id { get; set; }
    public int AudioInputId { get; set; }
    public AudioInput? AudioInput { get; set; }

    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Advertiser { get; set; } = "";

    public SpotKind Kind { get; set; } = SpotKind.Recorded;

    // Arquivo de referência (gravado): nome na pasta de spots, nome original e SHA-256.
    public string FileName { get; set; } = "";
    public string OriginalFileName { get; set; } = "";
    public string FileHash { get; set; } = "";
    public double DurationSeconds { get; set; }

    // Testemunhal: o texto lido e os itens obrigatórios (LiveReadItems.Parse).
    public string? Script { get; set; }
    public string? LiveReadItems { get; set; }

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    public List<ScheduleItem> ScheduleItems { get; set; } = [];

    public bool IsLiveRead => Kind == SpotKind.LiveRead;
}
