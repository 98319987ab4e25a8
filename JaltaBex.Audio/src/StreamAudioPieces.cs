using System.Diagnostics;
using System.Globalization;
using System.Threading.Channels;
using JaltaBex.Core.Entities;
using NAudio.Wave;

namespace JaltaBex.Audio;

/// <summary>
/// O áudio gravado de uma live do YouTube com vídeo: o FFmpeg da imagem também grava o áudio em
/// peças <c>.ts</c> de 20 s numa pasta de preparo; cada peça terminada é decodificada e escrita nos
/// segmentos MP3 da entrada, no horário que o <see cref="StreamClock"/> dá a ela.
/// </summary>
public sealed class StreamAudioPieces
{
    private const string StagingName = "_audio";

    private readonly AudioInput _input;
    private readonly StreamClock _clock;
    private readonly SegmentWriter _segments;
    private readonly SampleConverter _converter;
    private readonly int _rate;
    private string? _list;
    private int _done;

    public StreamAudioPieces(AudioInput input, string recordingsRoot, ChannelWriter<Segment> sink, StreamClock clock)
    {
        _input = input;
        _clock = clock;
        _rate = input.SampleRate;
        Folder = Path.Combine(recordingsRoot, input.FolderName, StagingName);
        _segments = new SegmentWriter(input, recordingsRoot, sink);
        _converter = new SampleConverter(WaveFormat.CreateIeeeFloatWaveFormat(_rate, FfmpegCommand.Channels), input.ChannelMode);
    }

    public string Folder { get; }

    public DateTime? CurrentSegmentStartUtc => _segments.CurrentSegmentStartUtc;

    /// <summary>Prepara a pasta e a lista das peças desta conexão; o resultado vai para o FFmpeg.</summary>
    public AudioPieceRecording Begin()
    {
        Directory.CreateDirectory(Folder);
        _list = Path.Combine(Folder, $"pecas-{DateTime.UtcNow:yyyyMMddHHmmssfff}.csv");
        _done = 0;
        return new AudioPieceRecording(Folder, _list);
    }

    /// <summary>Converte as peças que o FFmpeg já fechou (as listadas no CSV) e apaga cada uma.</summary>
    public void Poll(CancellationToken ct = default)
    {
        if (_list is null || !File.Exists(_list)) return;
        string[] lines;
        using (var stream = new FileStream(_list, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var reader = new StreamReader(stream))
            lines = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (; _done < lines.Length && !ct.IsCancellationRequested; _done++)
        {
            string[] parts = lines[_done].Split(',');
            if (parts.Length < 3
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double start)
                || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double end))
                continue;
            string piece = Path.Combine(Folder, parts[0]);
            if (!File.Exists(piece)) continue;
            byte[] pcm = Decode(piece);
            int frames = _converter.FrameCount(pcm.Length);
            if (frames > 0)
            {
                float[] samples = new float[frames * _converter.OutputChannels];
                _converter.Convert(pcm, samples);
                _segments.Write(samples, frames, _clock.ToUtc(start, end));
            }
            File.Delete(piece);
        }
    }

    /// <summary>Converte o que sobrou, fecha o segmento e apaga a lista.</summary>
    public void Finish()
    {
        try
        {
            Poll();
        }
        finally
        {
            _segments.Close();
            if (_list is not null && File.Exists(_list)) File.Delete(_list);
            _list = null;
        }
    }

    /// <summary>PCM float estéreo da peça na taxa da entrada, pelo FFmpeg.</summary>
    private byte[] Decode(string piece)
    {
        string exe = FfmpegLocator.Find() ?? throw new IOException(FfmpegLocator.NotFoundMessage);
        var info = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in new[] { "-hide_banner", "-nostdin", "-loglevel", "error", "-i", piece, "-vn", "-ac", FfmpegCommand.Channels.ToString(CultureInfo.InvariantCulture),
                     "-ar", _rate.ToString(CultureInfo.InvariantCulture), "-f", "f32le", "pipe:1" })
            info.ArgumentList.Add(a);
        using Process process = Process.Start(info) ?? throw new IOException("Não foi possível iniciar o FFmpeg.");
        Task<string> errors = process.StandardError.ReadToEndAsync();
        using var memory = new MemoryStream();
        process.StandardOutput.BaseStream.CopyTo(memory);
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new IOException($"Peça de áudio {Path.GetFileName(piece)} ilegível: {errors.Result.Trim()}");
        return memory.ToArray();
    }
}
