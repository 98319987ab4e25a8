using System.Threading.Channels;
using JaltaBex.Core.Entities;

namespace JaltaBex.Audio;

/// <summary>
/// Fila dos segmentos de áudio terminados: os gravadores escrevem em <see cref="Writer"/> cada
/// segmento que fecham e o serviço de persistência lê de <see cref="Reader"/> para guardá-los no banco.
/// </summary>
public sealed class SegmentQueue
{
    private readonly Channel<Segment> _channel =
        Channel.CreateUnbounded<Segment>(new UnboundedChannelOptions { SingleReader = true });

    public ChannelWriter<Segment> Writer => _channel.Writer;

    public ChannelReader<Segment> Reader => _channel.Reader;
}
