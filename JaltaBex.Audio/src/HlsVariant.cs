namespace JaltaBex.Audio;

/// <summary>
/// Uma versão (<c>#EXT-X-STREAM-INF</c>) de uma playlist mestre HLS, na posição <paramref name="Index"/>
/// em que aparece; <paramref name="Width"/> e <paramref name="Height"/> ficam 0 sem <c>RESOLUTION</c>.
/// </summary>
public sealed record HlsVariant(int Index, string Uri, int Width, int Height, long Bandwidth, string? AudioGroup, string? Codecs)
{
    private static readonly string[] VideoCodecs = ["avc1", "avc3", "hvc1", "hev1", "vp09", "vp8", "av01", "mp4v"];

    /// <summary>Tem vídeo: uma resolução declarada ou um codec de vídeo em <c>CODECS</c>.</summary>
    public bool HasVideo => Height > 0
        || (Codecs is not null && VideoCodecs.Any(c => Codecs.Contains(c, StringComparison.OrdinalIgnoreCase)));
}
