namespace JaltaBex.Core.Entities;

/// <summary>O resultado da auditoria de um item da grade (no máximo um por item).</summary>
public class AuditResult
{
    public long Id { get; set; }
    public long ScheduleItemId { get; set; }
    public ScheduleItem? ScheduleItem { get; set; }

    public AuditStatus Status { get; set; }
    public DateTime? DetectedUtc { get; set; }
    public DateTime? DetectedEndUtc { get; set; }
    public double? OffsetSeconds { get; set; }
    public double? Confidence { get; set; }
    public double? Coverage { get; set; }

    /// <summary>Fração da janela que tinha gravação.</summary>
    public double RecordedFraction { get; set; }

    public string? Message { get; set; }
    public DateTime AuditedUtc { get; set; } = DateTime.UtcNow;

    // Transcrição do trecho (testemunhais).
    public string? Transcript { get; set; }
    public DateTime? TranscribedUtc { get; set; }
}
