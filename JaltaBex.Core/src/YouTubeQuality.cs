/*
 * Quality choice. Each member except Best has a number equal to the figure in its name.
 */
namespace JaltaBex.Core;

public enum YouTubeQuality
{
    Best = 0,
    Low144 = 144,
    Medium360 = 360,
    High720 = 720,
}
