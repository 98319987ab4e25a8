/*
 * Immutable records that carry a spot's schedule counts and its source audio details.
 */
using JaltaBex.Core.Entities;

namespace JaltaBex.Matching;

/// <summary>
/// OpenPeriods defaults to zero when omitted.
/// </summary>
public record SpotSummary(Spot Spot, string InputName, int ScheduledCount, int AuditedCount, DateTime? NextUtc, int OpenPeriods = 0);

public record SpotAudioInfo(string SourcePath, double DurationSeconds, string FileHash);
