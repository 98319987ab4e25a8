/*
 * Holds an immutable snapshot of one recorder input's state, stream flag and problem start times.
 */
using JaltaBex.Audio;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace JaltaBex.Matching.Alerts;

/// <summary>
/// Omitted video fields default to None with no start time.
/// </summary>
public readonly record struct RecorderView(
    int InputId,
    RecorderState State,
    DateTime? ProblemSinceUtc,
    bool IsStream,
    VideoProblem Video = VideoProblem.None,
    DateTime? VideoProblemSinceUtc = null);
