/*
 * Kinds of alert. NoSignal is zero, so it is the default.
 */
namespace JaltaBex.Core.Entities;

public enum AlertKind
{
    NoSignal = 0,
    Test = 1,
}
