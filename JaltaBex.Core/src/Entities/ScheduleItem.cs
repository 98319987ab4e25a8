/*
 * Records one planned airing of a spot on an audio input, with its scheduled UTC time, tolerance
 * and origin, plus an optional import batch and a single optional audit result.
 */
namespace JaltaBex.Core.Entities;

/// <summary>Uma veiculação prevista de um spot numa entrada.</summary>
public class ScheduleItem
{
    public long Id { get; set; }
    public int AudioInputId { get; set; }
    public AudioInput? AudioInput { get; set; }
    public int SpotId { get; set; }
    public Spot? Spot { get; set; }

    public DateTime ScheduledUtc { get; set; }
    public int ToleranceSeconds { get; set; }
    public ScheduleSource Source { get; set; } = ScheduleSource.Manual;

    public int? ImportBatchId { get; set; }
    public ImportBatch? ImportBatch { get; set; }

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    public AuditResult? Result { get; set; }
}
