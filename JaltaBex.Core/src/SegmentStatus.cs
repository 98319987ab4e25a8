/*
 * Whether a recorded segment is still available or has expired.
 */
namespace JaltaBex.Core;

public enum SegmentStatus { Available = 0, Expired = 1 }
