/*
 * Input mask kinds for dates, times, time lists and integers.
 */
namespace JaltaBex.Core;

public enum MaskKind
{
    Date = 0,
    Time = 1,
    TimeSeconds = 2,
    TimeList = 3,
    Integer = 4,
}
