/*
 * Video modes. Faithful is zero, the default value, and Off is 3.
 */
namespace JaltaBex.Core;

public enum VideoMode
{
    Faithful = 0,
    Reduced720 = 1,
    Reduced480 = 2,
    Off = 3,
}
