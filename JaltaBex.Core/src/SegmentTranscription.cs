/*
 * Transcription progress of a segment. Pending is zero, the default value.
 */
namespace JaltaBex.Core;

public enum SegmentTranscription { Pending = 0, Done = 1, Failed = 2 }
