/*
 * Decodes audio files into float sample arrays at a requested sample rate, and offers a file
 * dialog filter, duration lookup and waveform peaks. Whole files go through Open, which uses
 * WaveFileReader for .wav and Media Foundation for every other extension, and then ReadAllMono
 * mixes to mono and resamples. Segment methods read MP3 files directly while sharing access with a
 * writer, and DecodeSegment can also output mono or stereo. Decoding reads one second of samples
 * per chunk and appends each chunk to a list.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace JaltaBex.Audio;

/// <summary>Decodificação de arquivos de áudio para amostras em ponto flutuante.</summary>
public static class AudioDecoder
{
    public static readonly IReadOnlyList<string> SupportedExtensions =
        [".mp3", ".wav", ".wma", ".aac", ".m4a", ".mp4", ".flac", ".aiff", ".aif", ".ogg"];

    public static string FileDialogFilter =>
        "Áudio|" + string.Join(";", SupportedExtensions.Select(e => "*" + e)) + "|Todos os arquivos|*.*";

    public static double GetDurationSeconds(string path)
    {
        using var reader = Open(path);
        return reader.TotalTime.TotalSeconds;
    }

    public static float[] DecodeMono(string path, int sampleRate)
    {
        using var reader = Open(path);
        return ReadAllMono(reader, sampleRate);
    }

    /// <summary>Decodifica um segmento MP3 que ainda pode estar sendo gravado.</summary>
    public static float[] DecodeSegmentMono(string path, int sampleRate)
    {
        // Share flags let another process keep writing to or delete the segment while it is read,
        // so a file still being recorded can be decoded.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var reader = new Mp3FileReader(stream);
        return ReadAllMono(reader, sampleRate);
    }

    public static float[] DecodeSegment(string path, int sampleRate, int channels)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var reader = new Mp3FileReader(stream);
        ISampleProvider provider = reader.ToSampleProvider();
        // Converts only when mono is requested from several channels or stereo from one channel;
        // any other combination keeps the source channel count.
        if (provider.WaveFormat.Channels > 1 && channels == 1)
            provider = new MultiChannelToMono(provider);
        else if (provider.WaveFormat.Channels == 1 && channels == 2)
            provider = new MonoToStereoSampleProvider(provider);
        if (provider.WaveFormat.SampleRate != sampleRate)
            provider = new WdlResamplingSampleProvider(provider, sampleRate);

        // Reserves duration × rate × channels plus 1024 samples; for example, 10 s at 48000 Hz
        // stereo reserves 961024.
        var samples = new List<float>((int)(reader.TotalTime.TotalSeconds * sampleRate * channels) + 1024);
        // Each chunk holds one second of interleaved samples.
        var buffer = new float[sampleRate * channels];
        int read;
        while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
            samples.AddRange(buffer.AsSpan(0, read));
        return samples.ToArray();
    }

    /// <summary>Pico absoluto de cada faixa, limitado a 1, para desenhar a forma de onda.</summary>
    public static float[] Peaks(float[] samples, int buckets)
    {
        var peaks = new float[buckets];
        // With no samples, every bucket stays 0.
        if (samples.Length == 0)
            return peaks;

        for (int bucket = 0; bucket < buckets; bucket++)
        {
            // Multiplies in long to avoid overflow; for 10 samples and 3 buckets, the ranges are
            // [0,3), [3,6) and [6,10). When there are more buckets than samples, some ranges are
            // empty and stay 0.
            int start = (int)((long)samples.Length * bucket / buckets);
            int end = (int)((long)samples.Length * (bucket + 1) / buckets);
            float peak = 0f;
            for (int i = start; i < end; i++)
                peak = Math.Max(peak, Math.Abs(samples[i]));
            peaks[bucket] = Math.Min(peak, 1f);
        }
        return peaks;
    }

    private static WaveStream Open(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("Arquivo de áudio não encontrado.", path);

        try
        {
            WaveStream reader;
            // The extension check ignores case, so ".WAV" also uses WaveFileReader.
            if (!Path.GetExtension(path).Equals(".wav", StringComparison.OrdinalIgnoreCase))
                reader = new MediaFoundationReader(path);
            else
                reader = new WaveFileReader(path);
            return reader;
        }
        catch (Exception ex) when (ex is not FileNotFoundException)
        {
            throw new InvalidDataException("Não foi possível ler o áudio \"" + Path.GetFileName(path) + "\": " + ex.Message, ex);
        }
    }

    private static float[] ReadAllMono(WaveStream reader, int sampleRate)
    {
        ISampleProvider provider = reader.ToSampleProvider();
        if (provider.WaveFormat.Channels > 1)
            provider = new MultiChannelToMono(provider);
        if (provider.WaveFormat.SampleRate != sampleRate)
            provider = new WdlResamplingSampleProvider(provider, sampleRate);

        // Reserves the estimated length plus one second, capped at int.MaxValue / 2 and never
        // below 1024 samples.
        var samples = new List<float>(Math.Max((int)Math.Min(int.MaxValue / 2, reader.TotalTime.TotalSeconds * sampleRate + sampleRate), 1024));
        var buffer = new float[sampleRate];
        int read;
        while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
            samples.AddRange(buffer.AsSpan(0, read));
        return samples.ToArray();
    }

    /// <summary>Mistura todos os canais em um só pela média.</summary>
    private sealed class MultiChannelToMono : ISampleProvider
    {
        private ISampleProvider _source;
        private readonly int _channels;
        private float[] _buffer;

        public MultiChannelToMono(ISampleProvider source)
        {
            _source = source;
            _channels = _source.WaveFormat.Channels;
            _buffer = Array.Empty<float>();
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_source.WaveFormat.SampleRate, 1);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            // Asking for 1000 mono frames from a stereo source reads 2000 samples; the scratch
            // buffer only grows and is reused on later reads.
            int needed = count * _channels;
            if (_buffer.Length < needed)
                _buffer = new float[needed];

            // Integer division drops a trailing partial frame.
            int frames = _source.Read(_buffer, 0, needed) / _channels;
            for (int frame = 0; frame < frames; frame++)
            {
                float sum = 0f;
                for (int channel = 0; channel < _channels; channel++)
                    sum += _buffer[frame * _channels + channel];
                // Averaging 0.5 and -0.1 gives 0.2, so mixing cannot exceed the loudest channel.
                buffer[offset + frame] = sum / _channels;
            }
            return frames;
        }
    }
}
