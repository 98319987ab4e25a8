/*
 * Video quality cap. The UpTo members' numbers match their names, 360 and 720.
 */
namespace JaltaBex.Core;

public enum StreamVideoQuality
{
    Best = 0,
    Lowest = 1,
    UpTo360 = 360,
    UpTo720 = 720,
}
