/*
 * License states. Demo is zero, the default value.
 */
namespace JaltaBex.Core.Licensing;

public enum LicenseState
{
    Demo = 0,
    Valid = 1,
    Expiring = 2,
    Grace = 3,
    Expired = 4,
    Invalid = 5,
    ClockBack = 6,
    NotYet = 7,
}
