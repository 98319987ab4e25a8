/*
 * Lists active Windows audio endpoints through NAudio's device enumerator and turns each into a
 * CaptureDeviceInfo with its ID, friendly name and a readable mix-format string. Each public
 * method opens its own enumerator and disposes it before returning. The shared Add helper walks
 * one data flow and tags each entry with the given source type.
 */
using JaltaBex.Core;
using NAudio.CoreAudioApi;

namespace JaltaBex.Audio;

/// <summary>Enumerates capture (microphone) and loopback (system output) endpoints.</summary>
public class AudioDeviceService
{
    public IReadOnlyList<CaptureDeviceInfo> GetCaptureDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        var result = new List<CaptureDeviceInfo>();
        // Microphones are added first, then render endpoints as loopback, so the list keeps that
        // order.
        Add(enumerator, DataFlow.Capture, AudioSourceType.Capture, result);
        // Loopback captures whatever is being rendered — listed as "system output".
        Add(enumerator, DataFlow.Render, AudioSourceType.Loopback, result);
        return result;
    }

    public IReadOnlyList<CaptureDeviceInfo> GetRenderDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        var result = new List<CaptureDeviceInfo>();
        // Render endpoints are tagged Capture here, unlike the loopback listing above.
        Add(enumerator, DataFlow.Render, AudioSourceType.Capture, result);
        return result;
    }

    public string? GetDefaultRenderId()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            return device.ID;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // With no default output device, the COM error becomes null instead of propagating.
            return null;
        }
    }

    private static void Add(MMDeviceEnumerator enumerator, DataFlow flow, AudioSourceType kind,
        List<CaptureDeviceInfo> result)
    {
        foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            // Each device is disposed once its ID and name are copied into the record.
            using (device)
            {
                var format = string.Empty;
                try
                {
                    var mix = device.AudioClient.MixFormat;
                    // For example, 44100 Hz shows as 44.1 kHz and 48000 Hz as 48 kHz, because the
                    // 0.# pattern drops a zero decimal.
                    format = $"{mix.SampleRate / 1000.0:0.#} kHz · {mix.BitsPerSample} bits · {mix.Channels} ch";
                }
                catch
                {
                    // Any failure reading the mix format still lists the device, with a fallback
                    // label.
                    format = "formato indisponível";
                }

                result.Add(new CaptureDeviceInfo(device.ID, device.FriendlyName, format, kind, StreamMediaKind.Audio));
            }
        }
    }
}
