using System.ComponentModel;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace JaltaBex.Audio;

/// <summary>
/// Escuta ao vivo (CUE): toca no fone o áudio de uma entrada enquanto ela grava. Só uma entrada
/// fica ligada por vez. Enquanto o player ligado em <see cref="Link"/> toca, a escuta fica muda.
/// </summary>
public sealed class CueService(AudioOutputService output)
{
    private readonly Lock _lock = new();
    private int? _inputId;
    private IWavePlayer? _player;
    private MMDevice? _device;
    private BufferedWaveProvider? _buffer;
    private float _volume = 0.8f;
    private volatile bool _muted;

    public event EventHandler? Changed;

    /// <summary>Volume da escuta, 0..1.</summary>
    public float Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0f, 1f);
            lock (_lock)
            {
                if (_player is not null) _player.Volume = _volume;
            }
        }
    }

    public bool IsOn(int inputId)
    {
        lock (_lock) return _inputId == inputId;
    }

    /// <summary>
    /// Liga ou desliga a escuta da entrada; ligar uma desliga a anterior. Devolve o motivo quando a
    /// saída de áudio não abre, ou nulo.
    /// </summary>
    public async Task<string?> SetAsync(int inputId, bool on)
    {
        if (!on)
        {
            if (IsOn(inputId)) Clear();
            return null;
        }
        Clear();
        MMDevice device;
        try
        {
            device = await output.OpenDeviceAsync().ConfigureAwait(false);
        }
        catch (AudioOutputException ex)
        {
            return ex.Message;
        }
        // Outra escuta pode ter sido ligada enquanto a saída abria.
        Clear();
        lock (_lock)
        {
            _device = device;
            _inputId = inputId;
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return null;
    }

    /// <summary>Desliga a escuta.</summary>
    public void Clear()
    {
        bool was;
        lock (_lock)
        {
            was = _inputId is not null;
            _inputId = null;
            _player?.Stop();
            _player?.Dispose();
            _device?.Dispose();
            _player = null;
            _device = null;
            _buffer = null;
        }
        if (was) Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Liga um player com a propriedade <c>IsPlaying</c>: enquanto ele toca, a escuta fica muda.</summary>
    public void Link(INotifyPropertyChanged player)
    {
        var isPlaying = player.GetType().GetProperty("IsPlaying");
        if (isPlaying is null) return;
        player.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "IsPlaying") _muted = isPlaying.GetValue(player) is true;
        };
    }

    /// <summary>Áudio que o gravador da entrada acabou de receber; só a entrada ligada toca.</summary>
    public void Write(int inputId, ReadOnlySpan<float> samples, int sampleRate, int channels)
    {
        lock (_lock)
        {
            if (_inputId != inputId || _device is null) return;
            if (_buffer is null || _buffer.WaveFormat.SampleRate != sampleRate || _buffer.WaveFormat.Channels != channels)
            {
                _player?.Stop();
                _player?.Dispose();
                _buffer = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels))
                {
                    BufferDuration = TimeSpan.FromSeconds(2),
                    DiscardOnBufferOverflow = true,
                };
                _player = AudioOutputService.CreatePlayer(_device, 150);
                _player.Init(AudioOutputService.Adapt(_buffer.ToSampleProvider(), _device));
                _player.Volume = _volume;
                _player.Play();
            }
            byte[] bytes = new byte[samples.Length * sizeof(float)];
            if (!_muted) System.Runtime.InteropServices.MemoryMarshal.AsBytes(samples).CopyTo(bytes);
            _buffer.AddSamples(bytes, 0, bytes.Length);
        }
    }
}
