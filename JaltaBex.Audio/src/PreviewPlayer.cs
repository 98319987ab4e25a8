using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace JaltaBex.Audio;

/// <summary>
/// Plays a single media file on this host — the "Ouvir" preview.
/// </summary>
public sealed class PreviewPlayer : IDisposable
{
    private AudioOutputService _audioOutput;
    private IWavePlayer? _output;
    private WaveStream? _reader;
    private NAudio.CoreAudioApi.MMDevice? _device;
    private VolumeSampleProvider? _volumeStage;
    private float _volume;

    public PreviewPlayer(AudioOutputService output)
    {
        _audioOutput = output;
        _volume = 0.8f;
    }

    /// <summary>Applies immediately, including while a preview is playing.</summary>
    public float Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0f, 1f);
            if (_volumeStage is not null)
                _volumeStage.Volume = _volume;
        }
    }

    /// <summary>Path of the file currently playing, or null.</summary>
    public string? CurrentPath { get; private set; }

    public event EventHandler? StateChanged;

    /// <summary>Plays the file; a second call with the same path stops it (a toggle).</summary>
    public async Task ToggleAsync(string path)
    {
        // Case-insensitive, so the same file named with different casing still toggles instead of
        // restarting.
        if (string.Equals(CurrentPath, path, StringComparison.OrdinalIgnoreCase))
        {
            Stop();
            return;
        }
        await PlayAsync(path);
    }

    public async Task PlayAsync(string path)
    {
        // Only one preview at a time: any file already playing is released first.
        Stop();
        var device = await _audioOutput.OpenDeviceAsync();
        // Another call may have started a preview while the device was opening.
        Stop();
        try
        {
            _reader = new MediaFoundationReader(path);

            // The last argument is passed as-is to CreatePlayer.
            _output = AudioOutputService.CreatePlayer(device, 150);

            _volumeStage = new VolumeSampleProvider(_reader.ToSampleProvider()) { Volume = _volume };

            // Adapted to the device's format, not the file's.
            _output.Init(AudioOutputService.Adapt(_volumeStage, device));
            _output.PlaybackStopped += OnStopped;

            _device = device;
            _output.Play();
            CurrentPath = path;
        }
        catch
        {
            // Device is assigned before Release so a failure after opening it still disposes it;
            // Release tolerates the null fields.
            _device = device;   // so Release() disposes it along with what is already open
            Release();
            throw;
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Stop()
    {
        if (_output is null) return;
        // Unhooked first so Stop's own Stop() call doesn't also run OnStopped, which would release
        // and notify twice.
        _output.PlaybackStopped -= OnStopped;   // a manual stop is not "stopped downstream"
        _output.Stop();
        Release();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        // Also reached on natural end of file or a device error, which clears CurrentPath so the
        // toggle starts over.
        Release();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Release()
    {
        _output?.Dispose();
        _reader?.Dispose();
        _device?.Dispose();
        _output = null;
        _reader = null;
        _device = null;
        _volumeStage = null;
        CurrentPath = null;
    }

    public void Dispose() => Stop();
}
