/*
 * Wraps one AudioInput as a read-only table row and turns its fields into display text and flags.
 * Every property reads the input when it is asked, and only the missing-device flag is fixed at
 * construction. No property raises change notifications of its own.
 */
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JaltaBex.App.ViewModels;

/// <summary>Uma linha da TabelaDeEntradas.</summary>
public class InputRowViewModel : ObservableObject
{
    public InputRowViewModel(AudioInput input, bool deviceMissing)
    {
        Input = input;
        DeviceMissing = deviceMissing;
    }

    public AudioInput Input { get; }

    public string Name => Input.Name;

    public bool DeviceMissing { get; }

    /// <summary>
    /// A streaming source is shown first and hides the missing-device mark, which applies only to a
    /// physical device name.
    /// </summary>
    public string Device => Input.StreamSource is { } stream
        ? stream.Name + " (streaming)"
        : DeviceMissing ? Input.DeviceName + " (não encontrado)" : Input.DeviceName;

    public bool IsLoopback => Input.SourceType == AudioSourceType.Loopback;

    /// <summary>Entrada de vídeo (capture card). Usado pela TabelaDeEntradas pra badge e bloqueios.</summary>
    public bool IsVideo => Input.IsCaptureCard;

    /// <summary>
    /// Sample rate in kHz with up to two decimals, so 48000 gives "48" and 44100 gives "44.1". The
    /// video mode is added for capture cards and video streams.
    /// </summary>
    public string Format =>
        $"{Input.SampleRate / 1000.0:0.##} kHz · {Input.BitrateKbps} kbps · "
        + RecorderCardViewModel.ChannelModeText(Input.ChannelMode)
        + ((Input.IsCaptureCard || Input.IsVideoStream) ? " · vídeo " + VideoFormat.ModeName(Input.VideoMode) : "");

    public string Folder => Input.FolderName;

    public bool IsEnabled => Input.IsEnabled;

    public bool IsActive => Input.IsActive;

    public bool HasWindows => Input.RecordingMode == RecordingMode.Slots;

    public string RecordingSchedule => RecordingPlan.Describe(Input.RecordingMode, Input.RecordingSlots);
}
