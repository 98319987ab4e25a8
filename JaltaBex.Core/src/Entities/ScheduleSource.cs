/*
 * How a schedule entry was created. Manual is zero, the default value.
 */
namespace JaltaBex.Core.Entities;

public enum ScheduleSource { Manual = 0, Recurrence = 1, Import = 2, Open = 3 }
