using System.Threading.Channels;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Core.Integrity;
using NAudio.Lame;
using NAudio.Wave;

namespace JaltaBex.Audio;

/// <summary>
/// Grava o áudio de uma entrada em segmentos MP3 de um minuto do relógio, nos caminhos de
/// <see cref="RecordingPaths"/> e no formato da entrada (taxa, canais e bitrate de
/// <see cref="RecordingFormat"/>). Cada segmento fechado vai para a fila de persistência.
/// </summary>
public sealed class SegmentWriter
{
    /// <summary>Um bloco que começa mais que isto depois do fim do anterior abre um segmento novo.</summary>
    private static readonly TimeSpan MaxJoin = TimeSpan.FromSeconds(1);

    private readonly AudioInput _input;
    private readonly string _recordingsRoot;
    private readonly ChannelWriter<Segment> _sink;
    private readonly int _rate;
    private readonly int _channels;
    private byte[] _pcm = [];

    private LameMP3FileWriter? _writer;
    private string? _relativePath;
    private DateTime _startUtc;
    private DateTime _endOfMinuteUtc;
    private long _frames;
    /// <summary>Fim do áudio já escrito (o início do próximo quadro), ou nulo antes do primeiro.</summary>
    private DateTime? _cursorUtc;

    public SegmentWriter(AudioInput input, string recordingsRoot, ChannelWriter<Segment> sink)
    {
        _input = input;
        _recordingsRoot = recordingsRoot;
        _sink = sink;
        _rate = input.SampleRate;
        _channels = RecordingFormat.OutputChannels(input.ChannelMode);
    }

    /// <summary>Início (UTC) do segmento aberto, ou nulo sem segmento aberto.</summary>
    public DateTime? CurrentSegmentStartUtc => _writer is null ? null : _startUtc;

    /// <summary>
    /// Escreve <paramref name="frames"/> quadros intercalados que começam em <paramref name="startUtc"/>.
    /// Um bloco colado ao anterior continua a linha do tempo pelos quadros escritos; depois de um
    /// buraco maior que um segundo o segmento fecha e outro começa no bloco.
    /// </summary>
    public void Write(float[] samples, int frames, DateTime startUtc)
    {
        if (frames <= 0) return;
        if (_cursorUtc is DateTime cursor && (startUtc - cursor > MaxJoin || cursor - startUtc > MaxJoin))
            Break();
        DateTime at = _cursorUtc ?? startUtc;
        int offset = 0;
        while (offset < frames)
        {
            if (_writer is null) Open(at);
            // Quadros que ainda cabem até o minuto seguinte.
            long room = (long)Math.Round((_endOfMinuteUtc - _startUtc).TotalSeconds * _rate) - _frames;
            int n = (int)Math.Min(frames - offset, Math.Max(room, 0));
            if (n > 0)
            {
                Encode(samples.AsSpan(offset * _channels, n * _channels));
                offset += n;
                _frames += n;
            }
            at = _startUtc.AddTicks(_frames * TimeSpan.TicksPerSecond / _rate);
            _cursorUtc = at;
            if (_frames >= (long)Math.Round((_endOfMinuteUtc - _startUtc).TotalSeconds * _rate))
            {
                // Cortado no minuto do relógio: o próximo segmento começa exatamente no minuto.
                Close();
                at = _endOfMinuteUtc;
                _cursorUtc = at;
            }
        }
    }

    /// <summary>Preenche com silêncio do fim do áudio escrito até <paramref name="untilUtc"/>.</summary>
    public void FillSilenceUntil(DateTime untilUtc)
    {
        if (_cursorUtc is not DateTime cursor)
        {
            // Nada escrito ainda: a linha do tempo começa aqui.
            _cursorUtc = untilUtc;
            return;
        }
        long frames = (long)((untilUtc - cursor).TotalSeconds * _rate);
        if (frames <= 0) return;
        float[] silence = new float[Math.Min(frames, _rate) * _channels];
        while (frames > 0)
        {
            int n = (int)Math.Min(frames, _rate);
            Write(silence, n, _cursorUtc!.Value);
            frames -= n;
        }
    }

    /// <summary>Fecha o segmento aberto sem juntar o que vier depois: o próximo bloco abre outro.</summary>
    public void Break()
    {
        Close();
        _cursorUtc = null;
    }

    /// <summary>Fecha o segmento aberto e o entrega à fila; sem segmento aberto, nada faz.</summary>
    public void Close()
    {
        LameMP3FileWriter? writer = _writer;
        if (writer is null) return;
        _writer = null;
        writer.Dispose();
        string full = Path.Combine(_recordingsRoot, _relativePath!);
        if (_frames == 0)
        {
            File.Delete(full);
            return;
        }
        var segment = new Segment
        {
            AudioInputId = _input.Id,
            StartUtc = _startUtc,
            EndUtc = _startUtc.AddTicks(_frames * TimeSpan.TicksPerSecond / _rate),
            RelativePath = _relativePath!,
            SizeBytes = new FileInfo(full).Length,
            Status = SegmentStatus.Available,
            Sha256 = Seal.FileSha256(full),
        };
        _sink.TryWrite(segment);
    }

    private void Open(DateTime startUtc)
    {
        _startUtc = startUtc;
        _endOfMinuteUtc = SegmentClock.SegmentMinute(startUtc).AddMinutes(1);
        _frames = 0;
        DateTime local = startUtc.ToLocalTime();
        // Dois segmentos no mesmo minuto: o segundo leva _2, o terceiro _3…
        for (int index = 0; ; index = index == 0 ? 2 : index + 1)
        {
            string relative = RecordingPaths.SegmentRelativePath(_input.FolderName, local, index);
            string full = Path.Combine(_recordingsRoot, relative);
            if (File.Exists(full)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            _relativePath = relative;
            _writer = new LameMP3FileWriter(full, new WaveFormat(_rate, 16, _channels), _input.BitrateKbps, null);
            return;
        }
    }

    private void Encode(ReadOnlySpan<float> samples)
    {
        if (_pcm.Length < samples.Length * 2) _pcm = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++)
        {
            short s = (short)Math.Clamp(samples[i] * short.MaxValue, short.MinValue, short.MaxValue);
            _pcm[i * 2] = (byte)s;
            _pcm[i * 2 + 1] = (byte)(s >> 8);
        }
        _writer!.Write(_pcm, 0, samples.Length * 2);
    }
}
