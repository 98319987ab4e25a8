/*
 * Audit outcomes with explicit numbers. Aired is zero, the default value.
 */
namespace JaltaBex.Core.Entities;

public enum AuditStatus
{
    Aired = 0,
    OffSchedule = 1,
    Partial = 2,
    NotAired = 3,
    NoRecording = 4,
    Error = 5,
    BelowMinimum = 6,
}
