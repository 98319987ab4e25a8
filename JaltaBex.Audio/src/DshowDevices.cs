namespace JaltaBex.Audio;

/// <summary>Os dispositivos DirectShow do computador: as placas de vídeo e os áudios.</summary>
public sealed record DshowDevices(IReadOnlyList<string> Video, IReadOnlyList<string> Audio)
{
    public static readonly DshowDevices Empty = new([], []);
}
