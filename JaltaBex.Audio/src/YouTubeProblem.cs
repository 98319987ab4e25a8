namespace JaltaBex.Audio;

/// <summary>Por que a live do YouTube não abriu.</summary>
public enum YouTubeProblem
{
    /// <summary>Falha qualquer (rede, resposta inesperada).</summary>
    Failed = 0,
    /// <summary>O yt-dlp não está instalado junto do programa.</summary>
    Missing = 1,
    /// <summary>O vídeo não existe, é privado ou foi removido.</summary>
    Unavailable = 2,
    /// <summary>A live não está no ar (ainda não começou ou terminou).</summary>
    Offline = 3,
    /// <summary>O YouTube bloqueou este computador (pede login para provar que não é robô, ou 429).</summary>
    Blocked = 4,
}
