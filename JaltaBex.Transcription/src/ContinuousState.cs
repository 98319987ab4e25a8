namespace JaltaBex.Transcription;

/// <summary>Situação da transcrição contínua.</summary>
public enum ContinuousState
{
    /// <summary>
    /// Values are explicit, so reordering members keeps each number unchanged.
    /// </summary>
    Off = 0,
    NoModel = 1,
    NoInputs = 2,
    UpToDate = 3,
    Working = 4,
}
