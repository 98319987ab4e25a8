using NAudio.Wave;

namespace JaltaBex.Audio;

/// <summary>
/// Fonte de amostras mono para a comparação A-B: entrega o áudio gravado ou, com
/// <see cref="UseOriginal"/>, o áudio original deslocado pelo offset informado,
/// sempre na mesma posição de leitura.
/// </summary>
public sealed class AbSampleProvider : ISampleProvider
{
    private float[] _recorded;
    private float[] _original;
    private int _originalOffset;
    private long _position;

    public AbSampleProvider(float[] recorded, float[] original, int sampleRate, int originalOffset)
    {
        _recorded = recorded;
        _original = original;
        _originalOffset = originalOffset;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);
    }

    public WaveFormat WaveFormat { get; }

    /// <summary>Duração em amostras, sempre a do áudio gravado.</summary>
    public int Length => _recorded.Length;

    public bool UseOriginal { get; set; }

    public long Position
    {
        get => Interlocked.Read(ref _position);
        // The setter clamps to 0..recorded length, so Read never starts past the recorded audio.
        set => Interlocked.Exchange(ref _position, Math.Clamp(value, 0L, _recorded.Length));
    }

    public int Read(float[] buffer, int offset, int count)
    {
        long start = Position;
        // Length is always the recorded audio's, even when the original is playing.
        int read = (int)Math.Min(count, _recorded.Length - start);
        if (read <= 0)
            return 0;

        if (!UseOriginal)
        {
            for (int i = 0; i < read; i++)
                buffer[offset + i] = _recorded[start + i];
        }
        else
        {
            for (int i = 0; i < read; i++)
            {
                // Shifts the read back by the offset; before the original starts or after it ends
                // the sample is silence.
                long index = start + i - _originalOffset;
                buffer[offset + i] = index >= 0L && index < _original.Length ? _original[index] : 0f;
            }
        }

        // Advances only if no seek happened during this read, so a Position set from another
        // thread wins over playback.
        Interlocked.CompareExchange(ref _position, start + read, start);
        return read;
    }
}
