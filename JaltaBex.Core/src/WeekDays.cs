/*
 * Day flags with one bit each, from Sunday (1) to Saturday (64). Weekdays is 62, Weekend is 65 and
 * All is 127.
 */
namespace JaltaBex.Core;

[Flags]
public enum WeekDays
{
    None = 0,
    Sunday = 1,
    Monday = 2,
    Tuesday = 4,
    Wednesday = 8,
    Thursday = 16,
    Friday = 32,
    Saturday = 64,
    Weekdays = Monday | Tuesday | Wednesday | Thursday | Friday,
    Weekend = Saturday | Sunday,
    All = Weekdays | Weekend,
}
