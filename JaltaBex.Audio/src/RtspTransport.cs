namespace JaltaBex.Audio;

/// <summary>Transporte do RTSP no FFmpeg; o padrão é TCP.</summary>
public enum RtspTransport { Tcp = 0, Udp = 1 }
