/*
 * Gives the video qualities offered for an HLS source and their display texts, long and short;
 * Best and Lowest have fixed wording, and any other value is shown as its numeric value followed
 * by "p".
 */
using JaltaBex.Core;

namespace JaltaBex.Audio;

/// <summary>As qualidades de vídeo oferecidas para uma fonte HLS e os textos delas.</summary>
public static class StreamQuality
{
    public const StreamVideoQuality Default = StreamVideoQuality.UpTo720;

    /// <summary>
    /// Listed from the heaviest choice down to the lightest.
    /// </summary>
    public static readonly IReadOnlyList<StreamVideoQuality> Qualities =
        [StreamVideoQuality.Best, StreamVideoQuality.UpTo720, StreamVideoQuality.UpTo360, StreamVideoQuality.Lowest];

    /// <summary>
    /// Any value other than Best or Lowest, including one missing from Qualities, falls through to
    /// the "Até {n}p" form.
    /// </summary>
    public static string Text(StreamVideoQuality quality) => quality switch
    {
        StreamVideoQuality.Best => "A melhor disponível",
        StreamVideoQuality.Lowest => "A mais leve",
        _ => $"Até {(int)quality}p",
    };

    public static string ShortText(StreamVideoQuality quality) => quality switch
    {
        StreamVideoQuality.Best => "melhor",
        StreamVideoQuality.Lowest => "mais leve",
        _ => $"{(int)quality}p",
    };
}
