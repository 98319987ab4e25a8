using JaltaBex.Core;
using NAudio.Wave;
using ChannelMode = JaltaBex.Core.ChannelMode;

namespace JaltaBex.Audio;

/// <summary>
/// Converte os blocos de bytes do dispositivo (PCM de 16, 24 ou 32 bits, ou ponto flutuante de 32
/// bits) em amostras float intercaladas com os canais da gravação: mono é a média dos canais,
/// esquerdo e direito tomam um canal só, estéreo mantém os dois (um dispositivo mono é duplicado).
/// </summary>
public sealed class SampleConverter
{
    private readonly ChannelMode _mode;
    private readonly int _inChannels;
    private readonly int _bytesPerSample;
    private readonly bool _float;

    public SampleConverter(WaveFormat format, ChannelMode mode)
    {
        _mode = mode;
        _inChannels = format.Channels;
        _bytesPerSample = format.BitsPerSample / 8;
        // WASAPI entrega WAVEFORMATEXTENSIBLE; o subformato diz se é float ou PCM.
        _float = format.Encoding == WaveFormatEncoding.IeeeFloat
            || (format is WaveFormatExtensible ext && ext.SubFormat == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
        if (_float ? _bytesPerSample != 4 : _bytesPerSample is not (2 or 3 or 4))
            throw new NotSupportedException($"Formato de áudio não suportado: {format}.");
        OutputChannels = RecordingFormat.OutputChannels(mode);
    }

    /// <summary>Canais de cada quadro convertido: 2 em estéreo, 1 nos demais modos.</summary>
    public int OutputChannels { get; }

    /// <summary>Quadros inteiros em <paramref name="bytes"/> bytes do dispositivo.</summary>
    public int FrameCount(int bytes) => bytes / (_bytesPerSample * _inChannels);

    /// <summary>Converte os quadros inteiros de <paramref name="source"/> em <paramref name="destination"/>; devolve quantos.</summary>
    public int Convert(ReadOnlySpan<byte> source, float[] destination)
    {
        int frames = FrameCount(source.Length);
        int frameBytes = _bytesPerSample * _inChannels;
        for (int f = 0; f < frames; f++)
        {
            ReadOnlySpan<byte> frame = source.Slice(f * frameBytes, frameBytes);
            switch (_mode)
            {
                case ChannelMode.Stereo:
                    destination[f * 2] = Sample(frame, 0);
                    destination[f * 2 + 1] = Sample(frame, _inChannels > 1 ? 1 : 0);
                    break;
                case ChannelMode.Left:
                    destination[f] = Sample(frame, 0);
                    break;
                case ChannelMode.Right:
                    destination[f] = Sample(frame, _inChannels > 1 ? 1 : 0);
                    break;
                default:
                    float sum = 0f;
                    for (int c = 0; c < _inChannels; c++) sum += Sample(frame, c);
                    destination[f] = sum / _inChannels;
                    break;
            }
        }
        return frames;
    }

    private float Sample(ReadOnlySpan<byte> frame, int channel)
    {
        ReadOnlySpan<byte> b = frame.Slice(channel * _bytesPerSample, _bytesPerSample);
        if (_float) return BitConverter.ToSingle(b);
        return _bytesPerSample switch
        {
            2 => BitConverter.ToInt16(b) / 32768f,
            3 => ((b[0] << 8) | (b[1] << 16) | (b[2] << 24)) / 2147483648f,
            _ => BitConverter.ToInt32(b) / 2147483648f,
        };
    }
}
