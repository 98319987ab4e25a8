using System.Threading.Channels;
using JaltaBex.Core.Entities;

namespace JaltaBex.Audio;

/// <summary>
/// Fila dos segmentos de vídeo terminados: os gravadores escrevem em <see cref="Writer"/> e o serviço
/// de persistência do vídeo lê de <see cref="Reader"/>.
/// </summary>
public sealed class VideoSegmentQueue
{
    private readonly Channel<VideoSegment> _channel =
        Channel.CreateUnbounded<VideoSegment>(new UnboundedChannelOptions { SingleReader = true });

    public ChannelWriter<VideoSegment> Writer => _channel.Writer;

    public ChannelReader<VideoSegment> Reader => _channel.Reader;
}
