using System.Globalization;

namespace JaltaBex.Audio;

/// <summary>
/// A versão HLS escolhida: o endereço que o FFmpeg abre e, quando o áudio está num grupo separado,
/// os <c>-map</c> do vídeo e do áudio dentro da playlist mestre.
/// </summary>
public sealed record HlsChoice(string Url, string? VideoMap, string? AudioMap, HlsVariant Variant, int VariantCount)
{
    /// <summary>Texto para o log: altura, taxa e posição entre as versões, ex. "720p · 2500 kbit/s · 2 de 3".</summary>
    public string Description =>
        (Variant.Height > 0 ? Variant.Height.ToString(CultureInfo.InvariantCulture) + "p" : "sem resolução")
        + " · " + (Variant.Bandwidth / 1000).ToString(CultureInfo.InvariantCulture) + " kbit/s"
        + " · " + (Variant.Index + 1).ToString(CultureInfo.InvariantCulture) + " de " + VariantCount.ToString(CultureInfo.InvariantCulture);
}
