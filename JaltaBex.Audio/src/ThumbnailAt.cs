namespace JaltaBex.Audio;

/// <summary>Uma miniatura gravada: o instante (UTC) e o arquivo JPEG.</summary>
public sealed record ThumbnailAt(DateTime Utc, string Path);
