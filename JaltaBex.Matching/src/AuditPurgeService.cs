/*
 * Immutable records that report a purge: per-kind removal counts and byte totals for one input,
 * plus a list of failed paths.
 */
namespace JaltaBex.Matching;

public record PurgeResult(PurgeSummary Removed, IReadOnlyList<string> FailedPaths);

public record PurgeSummary(
    int InputId,
    string InputName,
    int Spots,
    int ScheduleItems,
    int AuditResults,
    int Segments,
    int Transcripts,
    int RecordingFiles,
    long RecordingBytes,
    int SpotFiles,
    long SpotBytes)
{
    /// <summary>
    /// Recomputed on each read, e.g. 300 recording bytes plus 200 spot bytes gives 500.
    /// </summary>
    public long TotalBytes => RecordingBytes + SpotBytes;
}
