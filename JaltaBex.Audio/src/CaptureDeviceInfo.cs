/*
 * Describes a capture source shown to the user, with its kind flags derived from Kind. Factories
 * build video and stream entries, taking their ids from AudioInput and composing the format text.
 */
using JaltaBex.Core;
using JaltaBex.Core.Entities;

namespace JaltaBex.Audio;

/// <summary>Fonte de captura oferecida ao usuário: dispositivo, loopback, stream ou placa de captura.</summary>
public record CaptureDeviceInfo(string Id, string Name, string Format, AudioSourceType Kind, StreamMediaKind Media = StreamMediaKind.Audio)
{
    public bool IsLoopback => Kind == AudioSourceType.Loopback;

    public bool IsStream => Kind == AudioSourceType.Stream;

    public bool IsVideo => Kind == AudioSourceType.Video;

    public static CaptureDeviceInfo FromVideo(string dshowName) =>
        new(AudioInput.VideoDeviceId(dshowName), dshowName, "vídeo + áudio", AudioSourceType.Video, StreamMediaKind.Audio);

    public static CaptureDeviceInfo FromStream(StreamSource source) =>
        new(AudioInput.StreamDeviceId(source.Id), source.Name,
            $"{StreamSource.MediaKindText(source.MediaKind)} · {source.Url} · buffer {source.BufferSeconds} s",
            AudioSourceType.Stream, source.MediaKind);

    public int? StreamSourceId
    {
        get
        {
            // Parses the text after the first seven characters, which is the length of "stream:",
            // so "stream:12" gives 12; non-stream kinds and non-numeric text give null.
            if (!IsStream || !int.TryParse(Id.AsSpan("stream:".Length), out var id))
                return null;
            return id;
        }
    }

    public string DisplayName
    {
        get
        {
            // Adds a suffix for loopback and video kinds, while other kinds show Name unchanged.
            if (!IsLoopback)
            {
                if (!IsVideo)
                    return Name;
                return Name + " — placa de captura";
            }
            return Name + " — loopback";
        }
    }
}
