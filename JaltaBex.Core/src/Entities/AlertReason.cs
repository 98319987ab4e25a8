/*
 * Cause of an alert. None is zero, the default when no cause is assigned.
 */
namespace JaltaBex.Core.Entities;

public enum AlertReason { None = 0, Silence = 1, Source = 2, Stream = 3, NoImage = 4, Black = 5, Frozen = 6 }
