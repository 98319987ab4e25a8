namespace JaltaBex.Audio;

/// <summary>
/// Os endereços diretos de uma live do YouTube: o principal (vídeo, ou só áudio), o do áudio quando
/// vem separado, e quando eles expiram.
/// </summary>
public sealed record YouTubeStream(string Url, string? AudioUrl, DateTime ExpiresUtc);
