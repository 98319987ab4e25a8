namespace JaltaBex.Core;

/// <summary>Reconhece links do YouTube e descreve as qualidades oferecidas para gravar deles.</summary>
public static class YouTubeLink
{
    public static readonly IReadOnlyList<YouTubeQuality> Qualities =
        [YouTubeQuality.Low144, YouTubeQuality.Medium360, YouTubeQuality.High720, YouTubeQuality.Best];

    public static bool IsYouTube(string? url)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)) return false;
        var host = uri.Host.ToLowerInvariant();
        return host is "youtu.be" or "youtube.com" || host.EndsWith(".youtube.com", StringComparison.Ordinal);
    }

    public static string QualityText(YouTubeQuality q) => q switch
    {
        YouTubeQuality.Low144 => "144p (economia)",
        YouTubeQuality.Medium360 => "360p",
        YouTubeQuality.High720 => "720p",
        _ => "a melhor disponível",
    };
}
