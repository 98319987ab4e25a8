namespace JaltaBex.Core.Entities;

/// <summary>Uma fonte de transmissão (rádio web, HLS, RTSP, YouTube) que entradas de streaming gravam.</summary>
public class StreamSource
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Username { get; set; }

    /// <summary>Senha protegida (SecretProtector), nunca em texto puro.</summary>
    public string? ProtectedPassword { get; set; }

    public int BufferSeconds { get; set; } = 10;

    // O que a fonte entrega, lido no último teste.
    public StreamMediaKind MediaKind { get; set; } = StreamMediaKind.Unknown;
    public string? MediaInfo { get; set; }

    public YouTubeQuality YouTubeQuality { get; set; } = YouTubeQuality.Medium360;
    public StreamVideoQuality VideoQuality { get; set; } = StreamVideoQuality.UpTo720;

    public bool? LastTestOk { get; set; }
    public DateTime? LastTestUtc { get; set; }
    public string? LastTestMessage { get; set; }

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    public bool IsYouTube => YouTubeLink.IsYouTube(Url);

    public static string MediaKindText(StreamMediaKind kind) => kind switch
    {
        StreamMediaKind.Audio => "áudio",
        StreamMediaKind.Video => "só vídeo",
        StreamMediaKind.AudioVideo => "áudio + vídeo",
        _ => "não testada",
    };
}
