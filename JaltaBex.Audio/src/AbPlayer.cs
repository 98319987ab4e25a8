/*
 * Plays a recorded mono buffer with the option to switch to an original buffer at the same read
 * position, for A-B comparison. Audio flows from AbSampleProvider through a VolumeSampleProvider,
 * is adapted by AudioOutputService for the chosen device, and is played by the player that service
 * creates. Load must come first; until then Play and the seek and switch setters do nothing. Each
 * Load unloads the previous chain, so only one player and device are held at a time. Positions
 * convert between seconds and samples using SampleRate, and StateChanged is raised after each
 * state change.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace JaltaBex.Audio;

/// <summary>
/// Player da comparação A-B: toca o áudio gravado e permite alternar para o original
/// sem perder a posição.
/// </summary>
public sealed class AbPlayer : IDisposable
{
    private IWavePlayer? _output;
    private MMDevice? _device;
    private VolumeSampleProvider? _volumeStage;
    private AbSampleProvider? _source;
    private float _volume = 0.8f;

    public float Volume
    {
        get => _volume;
        set
        {
            // Stored even when nothing is loaded, so the next Load applies it to the new volume
            // stage; for example, 1.5 becomes 1 and -0.2 becomes 0.
            _volume = Math.Clamp(value, 0f, 1f);
            // Reads the field once so the null check and the assignment use the same stage.
            var stage = _volumeStage;
            if (stage != null)
                stage.Volume = _volume;
        }
    }

    public event EventHandler? StateChanged;

    public bool IsLoaded => _source != null;

    /// <summary>Mensagem do erro que interrompeu a última reprodução, se houve.</summary>
    public string? LastError { get; private set; }

    public bool IsPlaying
    {
        get
        {
            var output = _output;
            if (output == null)
                return false;
            return output.PlaybackState == PlaybackState.Playing;
        }
    }

    public int SampleRate { get; private set; }

    /// <summary>
    /// Length counts recorded samples, so 96000 samples at 48000 Hz gives 2.0 seconds.
    /// </summary>
    public double DurationSeconds => _source != null ? (double)_source.Length / SampleRate : 0d;

    public double PositionSeconds
    {
        get => _source != null ? (double)_source.Position / SampleRate : 0d;
        set
        {
            if (_source != null)
                _source.Position = (long)(value * SampleRate);
        }
    }

    public bool UseOriginal
    {
        get => _source?.UseOriginal ?? false;
        set
        {
            if (_source != null)
            {
                _source.UseOriginal = value;
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public void Load(float[] recorded, float[] original, int sampleRate, double originalOffsetSeconds, MMDevice device)
    {
        Unload();
        SampleRate = sampleRate;
        _device = device;
        // Rounds the offset to whole samples, so 0.25 s at 44100 Hz gives 11025.
        _source = new AbSampleProvider(recorded, original, sampleRate, (int)Math.Round(originalOffsetSeconds * sampleRate));
        _output = AudioOutputService.CreatePlayer(device, 150);
        _volumeStage = new VolumeSampleProvider(_source) { Volume = _volume };
        _output.Init(AudioOutputService.Adapt(_volumeStage, device), false);
        _output.PlaybackStopped += (_, e) =>
        {
            // A normal stop carries no exception, which resets LastError to null.
            LastError = e.Exception?.Message;
            StateChanged?.Invoke(this, EventArgs.Empty);
        };
        LastError = null;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Play()
    {
        if (_output == null || _source == null)
            return;
        // Rewinds after playback reached the end, so pressing play again restarts from the
        // beginning.
        if (_source.Position >= _source.Length)
            _source.Position = 0L;
        _output.Play();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Pause()
    {
        _output?.Pause();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void TogglePlay()
    {
        if (IsPlaying)
        {
            Pause();
            return;
        }
        Play();
    }

    public void Unload()
    {
        if (_output != null)
        {
            _output.Stop();
            _output.Dispose();
        }
        // The player disposes the device passed to Load, so callers must not reuse it after
        // unloading or loading again.
        _device?.Dispose();
        _output = null;
        _device = null;
        _volumeStage = null;
        _source = null;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => Unload();
}
