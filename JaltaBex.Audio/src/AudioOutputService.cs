using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace JaltaBex.Audio;

/// <summary>
/// A saída de áudio do programa (escuta ao vivo e reprodução): abre o dispositivo escolhido nas
/// configurações, ou o padrão do Windows, e prepara o som para o formato dele.
/// </summary>
public sealed class AudioOutputService(SettingsService settings)
{
    /// <summary>
    /// Abre a saída escolhida nas configurações; se ela não está disponível, a padrão do Windows.
    /// Sem nenhuma, <see cref="AudioOutputException"/>.
    /// </summary>
    public async Task<MMDevice> OpenDeviceAsync(CancellationToken ct = default)
    {
        AppSettings s = await settings.GetAsync(ct);
        using MMDeviceEnumerator enumerator = new();
        if (!string.IsNullOrEmpty(s.OutputDeviceId))
        {
            try
            {
                MMDevice chosen = enumerator.GetDevice(s.OutputDeviceId);
                if (chosen.State == DeviceState.Active) return chosen;
                chosen.Dispose();
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // A saída escolhida foi desconectada: fica a padrão.
            }
        }
        try
        {
            return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            throw new AudioOutputException("Nenhuma saída de áudio disponível neste computador.");
        }
    }

    /// <summary>Um player WASAPI compartilhado no dispositivo, com a latência dada em milissegundos.</summary>
    public static IWavePlayer CreatePlayer(MMDevice device, int latencyMs) =>
        new WasapiOut(device, AudioClientShareMode.Shared, true, latencyMs);

    /// <summary>Ajusta os canais (mono vira estéreo) e a taxa ao formato de mixagem do dispositivo.</summary>
    public static ISampleProvider Adapt(ISampleProvider source, MMDevice device)
    {
        WaveFormat mix = device.AudioClient.MixFormat;
        if (source.WaveFormat.Channels == 1 && mix.Channels >= 2)
            source = new MonoToStereoSampleProvider(source);
        if (source.WaveFormat.SampleRate != mix.SampleRate)
            source = new WdlResamplingSampleProvider(source, mix.SampleRate);
        return source;
    }

    /// <summary>
    /// Aviso quando a saída <paramref name="deviceId"/> é gravada por loopback em alguma entrada: o
    /// que tocar nela entraria na gravação. Nulo sem conflito.
    /// </summary>
    public static string? Conflict(string deviceId, string label, IEnumerable<AudioInput> inputs)
    {
        var names = inputs
            .Where(i => i.IsActive && i.SourceType == AudioSourceType.Loopback
                && string.Equals(i.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
            .Select(i => i.Name)
            .ToList();
        return names.Count == 0
            ? null
            : $"A {label} é gravada por loopback em {string.Join(", ", names)}: o que tocar nela (escuta e reprodução) entra na gravação.";
    }
}
