/*
 * Records all the time or only within slots. Always is the zero default.
 */
namespace JaltaBex.Core;

public enum RecordingMode { Always = 0, Slots = 1 }
