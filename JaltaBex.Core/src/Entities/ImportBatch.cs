/*
 * Holds one schedule import's record: the source file name, when it ran (UTC, defaulting to
 * creation time), and counts of spots and schedule items affected.
 */
namespace JaltaBex.Core.Entities;

/// <summary>Uma importação de grade, com o que criou.</summary>
public class ImportBatch
{
    public int Id { get; set; }
    public string FileName { get; set; } = "";
    public DateTime ImportedUtc { get; set; } = DateTime.UtcNow;
    public int SpotsCreated { get; set; }
    public int SpotsUpdated { get; set; }
    public int ScheduleCreated { get; set; }
    public int ScheduleSkipped { get; set; }
}
