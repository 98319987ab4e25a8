// Stand-in for NAudio.Lame's LameMP3FileWriter (the NAudio.Lame package is not served here): a write-only
// stream that takes 16-bit PCM and writes constant-bitrate MP3 through libmp3lame, with only the members
// the program calls.
using NAudio.Wave;

namespace NAudio.Lame;

public class LameMP3FileWriter : Stream
{
    private const int VbrOff = 0;
    private const int ModeJointStereo = 1;
    private const int ModeMono = 3;

    private readonly Stream _output;
    private readonly bool _ownsOutput;
    private readonly int _channels;
    private IntPtr _lame;
    private byte[] _mp3 = new byte[8192];
    private byte[] _carry = new byte[2];
    private int _carryCount;
    private long _written;

    public LameMP3FileWriter(string outFileName, WaveFormat format, int bitRate, ID3TagData id3 = null)
        : this(File.Create(outFileName), format, bitRate, id3, ownsOutput: true)
    {
    }

    public LameMP3FileWriter(Stream outStream, WaveFormat format, int bitRate, ID3TagData id3 = null)
        : this(outStream, format, bitRate, id3, ownsOutput: false)
    {
    }

    /// <summary>
    /// The id3 argument is never used, so this stub writes no ID3 tag, whereas NAudio.Lame writes
    /// the tag data it is given into the output.
    /// </summary>
    private LameMP3FileWriter(Stream output, WaveFormat format, int bitRate, ID3TagData id3, bool ownsOutput)
    {
        _output = output;
        _ownsOutput = ownsOutput;
        if (format.Encoding != WaveFormatEncoding.Pcm || format.BitsPerSample != 16 || format.Channels is < 1 or > 2)
        {
            if (ownsOutput) output.Dispose();
            throw new ArgumentException("Only 16-bit PCM with one or two channels is supported", nameof(format));
        }
        _channels = format.Channels;
        WaveFormat = format;
        _lame = LibMp3Lame.lame_init();
        if (_lame == IntPtr.Zero)
        {
            if (ownsOutput) output.Dispose();
            throw new InvalidOperationException("lame_init failed");
        }
        LibMp3Lame.lame_set_in_samplerate(_lame, format.SampleRate);
        LibMp3Lame.lame_set_out_samplerate(_lame, format.SampleRate);
        LibMp3Lame.lame_set_num_channels(_lame, format.Channels);
        LibMp3Lame.lame_set_mode(_lame, format.Channels == 1 ? ModeMono : ModeJointStereo);
        LibMp3Lame.lame_set_VBR(_lame, VbrOff);
        LibMp3Lame.lame_set_brate(_lame, bitRate);
        if (LibMp3Lame.lame_init_params(_lame) < 0)
        {
            LibMp3Lame.lame_close(_lame);
            _lame = IntPtr.Zero;
            if (ownsOutput) output.Dispose();
            throw new ArgumentException($"LAME refused {format.SampleRate} Hz, {format.Channels} channel(s), {bitRate} kbps");
        }
    }

    public WaveFormat WaveFormat { get; }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => _lame != IntPtr.Zero;
    public override long Length => _written;
    public override long Position { get => _written; set => throw new NotSupportedException(); }

    /// <summary>Encodes PCM bytes; a trailing odd byte waits for the next call.</summary>
    public override unsafe void Write(byte[] buffer, int offset, int count)
    {
        ObjectDisposedException.ThrowIf(_lame == IntPtr.Zero, this);
        int blockAlign = 2 * _channels;
        // A frame split across calls is kept until its other bytes arrive.
        byte[] data = buffer;
        if (_carryCount > 0)
        {
            data = new byte[_carryCount + count];
            Buffer.BlockCopy(_carry, 0, data, 0, _carryCount);
            Buffer.BlockCopy(buffer, offset, data, _carryCount, count);
            offset = 0;
            count = data.Length;
            _carryCount = 0;
        }
        int frames = count / blockAlign;
        int rest = count - frames * blockAlign;
        if (rest > 0)
        {
            if (_carry.Length < rest) _carry = new byte[rest];
            Buffer.BlockCopy(data, offset + frames * blockAlign, _carry, 0, rest);
            _carryCount = rest;
        }
        if (frames == 0) return;

        int need = frames * 5 / 4 + 7200;
        if (_mp3.Length < need) _mp3 = new byte[need];
        int bytes;
        fixed (byte* pcm = &data[offset])
        fixed (byte* mp3 = _mp3)
        {
            bytes = _channels == 1
                ? LibMp3Lame.lame_encode_buffer(_lame, (short*)pcm, (short*)pcm, frames, mp3, _mp3.Length)
                : LibMp3Lame.lame_encode_buffer_interleaved(_lame, (short*)pcm, frames, mp3, _mp3.Length);
        }
        if (bytes < 0) throw new IOException($"LAME encoding failed ({bytes})");
        _output.Write(_mp3, 0, bytes);
        _written += bytes;
    }

    public override void Flush() => _output.Flush();

    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    /// <summary>Writes LAME's last frames, then closes the file it opened.</summary>
    protected override unsafe void Dispose(bool disposing)
    {
        if (_lame != IntPtr.Zero)
        {
            try
            {
                if (_mp3.Length < 7200) _mp3 = new byte[7200];
                int bytes;
                fixed (byte* mp3 = _mp3) bytes = LibMp3Lame.lame_encode_flush(_lame, mp3, _mp3.Length);
                if (bytes > 0 && disposing)
                {
                    _output.Write(_mp3, 0, bytes);
                    _written += bytes;
                }
                if (disposing) _output.Flush();
            }
            finally
            {
                LibMp3Lame.lame_close(_lame);
                _lame = IntPtr.Zero;
                if (disposing && _ownsOutput) _output.Dispose();
            }
        }
        base.Dispose(disposing);
    }
}
