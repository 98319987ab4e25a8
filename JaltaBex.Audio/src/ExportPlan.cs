using JaltaBex.Core;
using JaltaBex.Core.Entities;

namespace JaltaBex.Audio;

/// <summary>A span on the timeline, for the UI to say which incidents are covered.</summary>
public record TimeRange(DateTime StartUtc, DateTime EndUtc)
{
    /// <summary>
    /// The result is negative if EndUtc precedes StartUtc. Nothing here rejects that.
    /// </summary>
    public double Seconds => (EndUtc - StartUtc).TotalSeconds;
}

/// <summary>
/// What an export would contain and what it would cost — computed before anything renders.
///
/// Segments are stored as disconnected files, so "between the two" is a planning question,
/// not a detail: a span with no file in it is silence, and silence must be labelled as
/// silence rather than left to be mistaken for an empty recording.
/// </summary>
public record ExportPlan(
    IReadOnlyList<Segment> Segments,
    IReadOnlyList<TimeRange> Recorded,   // what will actually be in the file
    IReadOnlyList<TimeRange> Gaps,       // what will be silence
    double TotalSeconds,
    long EstimatedBytes)
{
    public double RecordedSeconds => Recorded.Sum(r => r.Seconds);
    /// <summary>
    /// A zero or negative total gives 0 rather than dividing by zero. For example, 30 s recorded
    /// out of 120 s gives 0.25.
    /// </summary>
    public double RecordedFraction => TotalSeconds <= 0 ? 0 : RecordedSeconds / TotalSeconds;
}
