using System.Threading;

namespace JaltaBex.Audio;

/// <summary>
/// Jitter buffer between a receiver and a real-time player.
///
/// The receiver pushes frames as they arrive; the player pulls as many frames as are due.
/// Each pulled chunk is stamped from a position clock: the time playback started, plus the
/// frames actually pulled, minus the configured delay. It is never a count of frames pushed,
/// because pushed frames are not played frames: a full ring discards frames without playing them.
/// </summary>
/// <remarks>
/// When the buffer does underrun, playback PAUSEs until it has refilled back to <c>size</c>. The
/// audio only resumes once there's a full delay of margin again, instead of oscillating over one
/// starved frame.
/// </remarks>
public sealed class PlayoutBuffer
{
    private readonly int _rate;
    private readonly int _channels;
    /// <summary>
    /// Frame count of the delay; Pull waits for at least this many buffered frames (and at least
    /// one) before it starts or resumes playing.
    /// </summary>
    private readonly long _targetFrames;   // the configured delay, in frames
    private readonly long _maxFrames;
    private readonly TimeSpan _delay;
    private readonly Lock _lock = new();

    private float[] _ring;
    private long _head;          // sample index of the next sample to read
    private long _count;         // samples buffered
    private bool _playing;       // becomes false on underrun, true once refilled to the configured size
    private DateTime _anchorUtc; // UTC time playback started in the current run
    private long _played;        // frames pulled this run; position = _anchorUtc + _played frames − delay

    public PlayoutBuffer(int sampleRate, int channels, TimeSpan size)
    {
        _rate = sampleRate;
        _channels = channels;
        _delay = size;
        _targetFrames = (long)(size.TotalSeconds * sampleRate);
        // Twice the delay plus two seconds may be buffered before the oldest frames are dropped.
        _maxFrames = _targetFrames * 2 + 2 * sampleRate;
        // One extra second of frames beyond _maxFrames, so a ring at the cap still has room for a
        // push of under a second. Example: 48 kHz stereo with a 1 s delay gives max 192,000 frames
        // and a ring of 480,000 samples.
        _ring = new float[(_maxFrames + sampleRate) * channels];
    }

    /// <summary>Seconds of audio currently buffered.</summary>
    public double BufferedSeconds { get { lock (_lock) return (double)(_count / _channels) / _rate; } }
    /// <summary>The configured buffer size, in seconds — the depth that playback refills to after an underrun.</summary>
    public double SizeSeconds => _delay.TotalSeconds;
    /// <summary>True while audio is flowing; false while stopped (startup warm-up or after an underrun).</summary>
    public bool IsPlaying { get { lock (_lock) return _playing; } }
    public int Underruns { get; private set; }
    public long DroppedFrames { get; private set; }

    /// <summary>
    /// Enqueues interleaved samples. When the ring would overflow, the oldest buffered frames are
    /// discarded back down to the configured delay rather than letting it grow without bound.
    /// </summary>
    public void Push(ReadOnlySpan<float> samples)
    {
        lock (_lock)
        {
            // A trailing partial frame is cut off so _head and _count always stay on frame
            // boundaries.
            var usable = samples.Length - samples.Length % _channels;
            samples = samples[..usable];

            if (_count + usable > _maxFrames * _channels)
            {
                // Trims the stored plus incoming audio down to the delay depth. Stored samples go
                // first; only if that isn't enough is the front of the incoming span also dropped,
                // so the newest audio is always kept.
                var dropTotal = _count + usable - Math.Max(_targetFrames, 1) * _channels;
                var dropStored = Math.Min(dropTotal, _count);
                Skip(dropStored);
                var dropped = (int)(dropTotal - dropStored);
                samples = samples[dropped..];
                usable -= dropped;
                // dropTotal is a whole number of frames, because _count, usable and the target are
                // all multiples of _channels.
                DroppedFrames += dropTotal / _channels;
            }

            // Writes can wrap around the end of the ring, so the copy is split at the ring end.
            var writeIndex = (_head + _count) % _ring.Length;
            var first = (int)Math.Min(usable, _ring.Length - writeIndex);
            samples[..first].CopyTo(_ring.AsSpan((int)writeIndex, first));
            samples[first..usable].CopyTo(_ring.AsSpan(0, usable - first));
            _count += usable;
        }
    }

    /// <summary>
    /// Copies the frames that are due by <paramref name="nowUtc"/>, as many as fit in
    /// <paramref name="destination"/>, and returns how many there were and the position of the first.
    /// </summary>
    /// <remarks>
    /// Until <see cref="SizeSeconds"/> of audio has accumulated (and after every underrun until it has
    /// built back up) this returns zero frames and the consumer pads with silence.
    /// </remarks>
    public PlayoutChunk Pull(DateTime nowUtc, float[] destination)
    {
        lock (_lock)
        {
            if (!_playing)
            {
                // Still warming up, or refilling after an underrun: hold output until the
                // delay-deep margin is back.
                if (_count / _channels < Math.Max(1, _targetFrames))
                    return new PlayoutChunk(0, nowUtc, Underrun: false);

                _playing = true;
                // Re-anchoring on every resume means the time spent paused never counts as played
                // audio.
                _anchorUtc = nowUtc;   // position is now measured from when playback starts
                _played = 0;
            }

            // Position is computed from what was actually played, not from how many frames were
            // pushed: the two differ once a full ring discarded frames on push.
            var elapsed = (nowUtc - _anchorUtc).TotalSeconds * _rate;
            // Frames due since the anchor, truncated; the frames owed beyond what was pulled are
            // what this call should deliver.
            var nowFrame = (long)elapsed;
            var ahead = nowFrame - _played;
            if (ahead <= 0)
                return new PlayoutChunk(0, Position(), Underrun: false);

            var buffered = _count / _channels;
            var starved = buffered < ahead;
            // Bounded by what is due, what is buffered, and what fits in destination, in whole
            // frames.
            var frames = (int)Math.Min(Math.Min(ahead, buffered), destination.Length / _channels);
            // Stamped before _played advances, so the chunk carries the time of its first frame.
            var frameTime = Position();
            Read(destination.AsSpan(0, frames * _channels));
            _played += frames;

            // An underrun only when the buffer was emptied and still fell short; a destination too
            // small to hold everything does not count as one.
            if (starved && frames == buffered)
            {
                _playing = false;   // underrun: pause until refilled back to the configured size
                Underruns++;
            }

            // Flagged only on the chunk where playback paused.
            return new PlayoutChunk(frames, frameTime, Underrun: starved && !_playing);
        }
    }

    /// <summary>
    /// End-of-stream drain: returns whatever is left, as much as fits in <paramref name="destination"/>,
    /// without waiting for the clock. Returns zero frames while not playing or once the buffer is
    /// empty. Each drained frame advances the position clock by its real length.
    /// </summary>
    public PlayoutChunk Drain(float[] destination)
    {
        lock (_lock)
        {
            if (!_playing) return new PlayoutChunk(0, default, Underrun: false);
            var frames = (int)Math.Min(_count / _channels, destination.Length / _channels);
            // Read before _played advances, so it is the timestamp of the first drained frame.
            var frameTime = Position();   // before the clock advances past these frames
            Read(destination.AsSpan(0, frames * _channels));
            _played += frames;
            return new PlayoutChunk(frames, frameTime, Underrun: false);
        }
    }

    /// <summary>
    /// UTC time of the next frame to be played, derived from the position clock: the UTC time
    /// playback started (the anchor) plus the playout position, minus the configured delay.
    /// </summary>
    private DateTime Position() => _anchorUtc.AddTicks(_played * TimeSpan.TicksPerSecond / _rate) - _delay;

    /// <summary>Copies <c>destination.Length</c> samples out of the ring, handling wraparound.</summary>
    private void Read(Span<float> destination)
    {
        var total = destination.Length;
        // Split at the ring end, the same way Push handles wraparound.
        var first = (int)Math.Min(total, _ring.Length - _head);
        _ring.AsSpan((int)_head, first).CopyTo(destination);
        _ring.AsSpan(0, total - first).CopyTo(destination[first..]);
        Skip(total);
    }

    /// <summary>Discards <paramref name="samples"/> samples from the front of the ring.</summary>
    private void Skip(long samples)
    {
        _head = (_head + samples) % _ring.Length;
        _count -= samples;
    }
}
